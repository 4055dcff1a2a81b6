/*
 * Holds one shared VMBasicInfo and one shared VMSettings in static fields and hands each caller a
 * loaded callback. A new model gets the handler through its constructor and then starts its own
 * load. An existing model gets the handler added to Loaded and called at once.
 */
using System;

namespace TALRORO.DriveMapping.ViewModel
{
    public class StaticView
    {
        public static VMBasicInfo vmBasicInfo;
        public static VMSettings vmSettings;

        public static void InitialAll(EventHandler vmBasicInfoLoaded, EventHandler vmSettingsLoaded)
        {
            // Clearing both fields first makes the two calls below always build fresh models
            // rather than reuse old ones.
            vmBasicInfo = null;
            vmSettings = null;
            InitialvmBasicInfo(vmBasicInfoLoaded);
            InitialvmSettings(vmSettingsLoaded);
        }
        public static void InitialvmBasicInfo(EventHandler loaded)
        {
            if (vmBasicInfo == null)
            {
                vmBasicInfo = new VMBasicInfo(loaded);
                vmBasicInfo.Refresh();
            }
            else
            {
                // The handler is called now and stays subscribed, so a later Loaded event calls it
                // again; it must not be null.
                vmBasicInfo.Loaded += loaded;
                loaded(vmBasicInfo, new EventArgs());
            }
        }
        public static void InitialvmSettings(EventHandler loaded)
        {
            if (vmSettings == null)
            {
                vmSettings = new VMSettings(loaded);
                vmSettings.LoadData();
            }
            else
            {
                vmSettings.Loaded += loaded;
                loaded(vmSettings, new EventArgs());
            }
        }

    }
}
