/*
 * Holds one camera's settings and state as a bindable object. Each property reads a private
 * backing field, and each setter passes that field by ref, the new value and the property's own
 * name to the inherited SetProperty instead of assigning directly, so any change handling lives in
 * BindableBase.
 */
using TALRORO.Common.Util;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    using System;

    public class CameraProperty : BindableBase
    {
        private string _DESCR;

        private string _cameraID;

        private string _cameraUser;

        private string _cameraPWS;

        private string _resolution;

        private string _framerate;

        private string _retention;

        private string _motion;

        private string _liveHost;

        /// <summary>
        /// The only non-string field; until a value is set it holds default(DateTime), which is
        /// DateTime.MinValue, never null.
        /// </summary>
        private DateTime _lastUploadTime;

        /// <summary>
        /// Kept as a string beside the DateTime _lastUploadTime, so nothing here parses or converts
        /// between the two; callers that compare them must do so themselves.
        /// </summary>
        private string _serverTime;

        public string DESCR {
            get {
                return _DESCR;
            }
            set {
                // The name comes from nameof, so renaming the property also renames the string
                // passed on; every setter below follows this same pattern.
                this.SetProperty(ref _DESCR, value, nameof(DESCR));
            }
        }

        public string CameraID {
            get {
                return _cameraID;
            }
            set {
                this.SetProperty(ref _cameraID, value, nameof(CameraID));
            }
        }

        public string CameraUser {
            get {
                return _cameraUser;
            }
            set {
                this.SetProperty(ref _cameraUser, value, nameof(CameraUser));
            }
        }

        public string CameraPWS {
            get {
                return _cameraPWS;
            }
            set {
                this.SetProperty(ref _cameraPWS, value, nameof(CameraPWS));
            }
        }

        public string Resolution {
            get {
                return _resolution;
            }
            set {
                this.SetProperty(ref _resolution, value, nameof(Resolution));
            }
        }

        public string Framerate {
            get {
                return _framerate;
            }
            set {
                this.SetProperty(ref _framerate, value, nameof(Framerate));
            }
        }

        public string Retention {
            get {
                return _retention;
            }
            set {
                this.SetProperty(ref _retention, value, nameof(Retention));
            }
        }

        public string Motion {
            get {
                return _motion;
            }
            set {
                this.SetProperty(ref _motion, value, nameof(Motion));
            }
        }

        public string LiveHost {
            get {
                return _liveHost;
            }
            set {
                this.SetProperty(ref _liveHost, value, nameof(LiveHost));
            }
        }

        public DateTime LastUploadTime {
            get {
                return _lastUploadTime;
            }
            set {
                this.SetProperty(ref _lastUploadTime, value, nameof(LastUploadTime));
            }
        }

        /// <summary>
        /// Stored as raw text with no format check, so whatever the caller sets is kept unchanged.
        /// </summary>
        public string ServerTime {
            get {
                return _serverTime;
            }
            set {
                this.SetProperty(ref _serverTime, value, nameof(ServerTime));
            }
        }
    }
}
