/*
 * Bindable pair of a version string and its download URL, both set through
 * BindableBase.SetProperty; neither value is parsed or checked here.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;
using System;

namespace TALRORO.APILibrary.MOD
{
    public class WebDAVUpdateModel : BindableBase
    {
        string version;

        public string Version
        {
            get { return version; }
            set { SetProperty(ref version, value); }
        }
        string downloadUrl;

        public string DownloadUrl
        {
            get { return downloadUrl; }
            set { SetProperty(ref downloadUrl, value); }
        }
    }
}
