using System;
using AppKit;
using Foundation;

namespace MacWebDAVProxy
{
    /// <summary>
    /// The menu-bar status item and its menu. Menu picks are handed to AppDelegate through the
    /// events; the status item's button is the anchor of the progress popover.
    /// </summary>
    public class StatusBarController : NSObject
    {
        private NSStatusItem statusItem;
        private bool bShowTransferListWindow;

        public delegate void RestarSvcEventHandler(bool bRestart);
        public event RestarSvcEventHandler restartSvcEventHandler;
        public event Action<NSButton> showEditedTransferBalloonControllerEvent;
        public event Action showTransferListWindowEvent;

        public StatusBarController()
        {
            statusItem = NSStatusBar.SystemStatusBar.CreateStatusItem(30);
            statusItem.Button.Image = NSImage.ImageNamed("StatusBarIcon");
            statusItem.Button.ToolTip = "WellaNo Cloud Drive Mapping Tool";

            NSMenu menu = new NSMenu();
            menu.AddItem(new NSMenuItem("About", (sender, e) => new AboutWindowControllerController().ShowWindow(this)));
            menu.AddItem(new NSMenuItem("Open Cloud Drive Mapping", (sender, e) => Util.startOBRAZO()));
            menu.AddItem(NSMenuItem.SeparatorItem);
            menu.AddItem(new NSMenuItem("Transfer list", (sender, e) => OnShowTransferListWindow()));
            menu.AddItem(new NSMenuItem("Restart service", (sender, e) => OnRestartService()));
            menu.AddItem(NSMenuItem.SeparatorItem);
            menu.AddItem(new NSMenuItem("Quit", (sender, e) => NSApplication.SharedApplication.Terminate(this)));
            statusItem.Menu = menu;
        }

        private void OnShowTransferListWindow()
        {
            // The list window is modal, so a second one is never opened.
            if (!bShowTransferListWindow && showTransferListWindowEvent != null)
            {
                showTransferListWindowEvent();
            }
        }

        /// <summary>
        /// Marks the quit as a restart (no prompt; the login helper relaunches the app), then quits.
        /// </summary>
        private void OnRestartService()
        {
            if (restartSvcEventHandler != null)
            {
                restartSvcEventHandler(true);
            }
            NSApplication.SharedApplication.Terminate(this);
        }

        public bool IsShowTransferListWindow()
        {
            return bShowTransferListWindow;
        }

        public void SetShowTransferListWindow(bool bShow)
        {
            bShowTransferListWindow = bShow;
        }

        public NSButton GetStatusItemButton()
        {
            return statusItem.Button;
        }

        /// <summary>
        /// Removes the anchor views AppDelegate adds to the button for the progress popover.
        /// </summary>
        public void ClearPositioningViewOfPopoer()
        {
            foreach (NSView view in statusItem.Button.Subviews)
            {
                if (view.Identifier == "positioningView")
                {
                    view.RemoveFromSuperview();
                }
            }
        }
    }
}
