/*
 * Bindable holder for a session ID and the user name and password of a sign-on.
 */
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.APILibrary.MOD
{
    public class SSOInfo : BindableBase
    {
        private string _sessionid;
        public string SessionID {
            get { return _sessionid;}
            // Property names are passed explicitly to SetProperty here, unlike the two-argument
            // calls in the other models.
            set { SetProperty(ref _sessionid , value , "SessionID"); }
        }

        private string _password;
        public string Password
        {
            get { return _password; }
            set { SetProperty(ref _password, value, "Password"); }
        }

        private string _user;
        public string User
        {
            get { return _user; }
            set { SetProperty(ref _user, value, "User"); }
        }
        
    }
}
