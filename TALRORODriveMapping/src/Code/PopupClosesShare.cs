using System.Collections.Generic;
using System.Windows;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Keeps one open popup per kind: registering a popup closes the one of the same kind that is
    /// still open.
    /// </summary>
    public class PopupClosesShare : Singleton<PopupClosesShare>
    {
        private readonly Dictionary<string, Window> _popups = new Dictionary<string, Window>();

        protected override void Initilize()
        {
        }

        public void AddPopupWindow(Window window, string typeName)
        {
            Window open;
            if (_popups.TryGetValue(typeName, out open) && open != window)
                open.Close();
            _popups[typeName] = window;
            window.Closed += (s, e) =>
            {
                Window current;
                if (_popups.TryGetValue(typeName, out current) && current == window)
                    _popups.Remove(typeName);
            };
        }
    }
}
