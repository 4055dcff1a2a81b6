// Plain stand-in for Xamarin.Mac (not served; no macOS here): AppKit with only the members the Mac app
// calls. It draws nothing. NSApplication.Main creates the class registered as "AppDelegate", runs its
// launch and then the main-thread queue; there are no nib files, so loading a nib creates the class
// registered under the nib's name and fills the owner's [Outlet] properties; NSAlert.RunModal returns
// the answers the run gives (NSAlert.Answers, or env XAMARINMAC_ALERT_ANSWERS="YES,1000,...").
// The run works the UI through standard input, one command a line (AppKitDriver): "menu <title>",
// "action <selector:>", "click <button title>", "answer <button title>", "show".
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSApplicationTerminateReply { Cancel = 0, Now = 1 }
    public enum NSApplicationActivationPolicy { Regular, Accessory }
    [Flags] public enum NSApplicationActivationOptions { ActivateIgnoringOtherWindows = 2 }
    public enum NSAlertStyle { Warning, Informational }
    public enum NSWindowLevel { Floating = 3 }
    public enum NSPopoverBehavior { Semitransient = 2 }
    public enum NSRectEdge { MinXEdge }
    public enum NSButtonType { Radio = 4, MomentaryPushIn = 7 }
    public enum NSBezelStyle { TexturedSquare = 8 }
    public enum NSCellStateValue { Off = 0, On = 1 }
    public enum NSLineBreakMode { TruncatingTail = 4 }
    public enum NSLayoutAttribute { NoAttribute, Left, Right, Top, Bottom, Width = 7, Height, CenterX, CenterY }
    public enum NSLayoutRelation { Equal = 0 }
    public enum NSTableViewAnimation { None = 0 }
    public enum NSTableViewSelectionHighlightStyle { None = -1 }

    public class NSResponder : NSObject
    {
        public NSResponder() { }
        public NSResponder(IntPtr handle) : base(handle) { }
    }

    /// <summary>Prints what the UI would show, so a run can be followed.</summary>
    static class Trace
    {
        internal static void Write(string msg) { Console.WriteLine("[AppKit] " + msg); }
    }

    /// <summary>There are no nib files: a nib's top-level object is the class registered under the nib's name (unless that is the owner), and each empty [Outlet] of the owner gets a new object of its type.</summary>
    static class NibLoader
    {
        internal static Type Registered(string name)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                Type t = types.FirstOrDefault(x => x.GetCustomAttribute<RegisterAttribute>(false)?.Name == name);
                if (t != null)
                    return t;
            }
            return null;
        }

        internal static object Create(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            return ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true);
        }

        internal static IEnumerable<PropertyInfo> Outlets(object owner)
        {
            return owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(p => p.GetCustomAttribute<OutletAttribute>() != null);
        }

        internal static List<object> Load(string nibName, NSObject owner, Type rootBase = null)
        {
            var top = new List<object>();
            Type root = Registered(nibName);
            if (root != null && !root.IsInstanceOfType(owner) && (rootBase == null || rootBase.IsAssignableFrom(root)))
                top.Add(Create(root));
            else if (rootBase != null)
                top.Add(Activator.CreateInstance(rootBase));
            foreach (PropertyInfo outlet in Outlets(owner).Where(p => p.GetValue(owner) == null))
            {
                object value = Create(outlet.PropertyType);
                outlet.SetValue(owner, value);
                top.Add(value);
            }
            return top;
        }
    }

    public class NSApplication : NSResponder
    {
        static readonly Stack<bool[]> modals = new Stack<bool[]>();
        internal static readonly List<NSObject> Fronts = new List<NSObject>();

        public static NSApplication SharedApplication { get; } = new NSApplication();
        public NSApplicationDelegate Delegate { get; set; }
        public NSApplicationActivationPolicy ActivationPolicy { get; set; } = NSApplicationActivationPolicy.Accessory;

        public static void Init()
        {
            MainQueue.MainThread = Thread.CurrentThread;
        }

        /// <summary>Creates the app delegate (the class registered as "AppDelegate"), finishes launching, then runs the main-thread queue until Terminate.</summary>
        public static void Main(string[] args)
        {
            MainQueue.MainThread = Thread.CurrentThread;
            Type type = NibLoader.Registered("AppDelegate");
            SharedApplication.Delegate = (NSApplicationDelegate)Activator.CreateInstance(type);
            SharedApplication.Delegate.DidFinishLaunching(new NSNotification(SharedApplication));
            Trace.Write("finished launching");
            AppKitDriver.Start();
            MainQueue.Run(() => false);
        }

        /// <summary>Asks the delegate; unless it cancels, tells it the app will terminate and ends the process.</summary>
        public void Terminate(NSObject sender)
        {
            if (Delegate != null)
            {
                if (Delegate.ApplicationShouldTerminate(this) == NSApplicationTerminateReply.Cancel)
                {
                    Trace.Write("terminate cancelled");
                    return;
                }
                Delegate.WillTerminate(new NSNotification(this));
            }
            Trace.Write("terminated");
            Console.Out.Flush();
            Environment.Exit(0);
        }

        /// <summary>Serves the main-thread queue until AbortModal/StopModal.</summary>
        public nint RunModalForWindow(NSWindow theWindow)
        {
            var stop = new bool[1];
            modals.Push(stop);
            Fronts.Add(theWindow);
            Trace.Write("window \"" + theWindow.Title + "\" runs modal");
            MainQueue.Run(() => stop[0]);
            Fronts.Remove(theWindow);
            // The result is always -1001, the code AppKit returns after AbortModal. No window goes
            // on screen here: the loop above only serves the main-thread queue until AbortModal
            // sets this modal's flag.
            return -1001;
        }

        public void AbortModal()
        {
            if (modals.Count > 0)
                modals.Pop()[0] = true;
        }

        /// <summary>
        /// Does nothing here; in AppKit it brings this application to the front.
        /// </summary>
        public void ActivateIgnoringOtherApps(bool flag) { }
    }

    public class NSApplicationDelegate : NSObject
    {
        public virtual void DidFinishLaunching(NSNotification notification) { }
        public virtual void WillTerminate(NSNotification notification) { }
        public virtual NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender) => NSApplicationTerminateReply.Now;
        public virtual bool OpenFile(NSApplication sender, string filename) => false;
    }

    /// <summary>Reads the run's commands from standard input (see the top of this file).</summary>
    static class AppKitDriver
    {
        internal static void Start()
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    // Splits at the first space only, so a title or selector with spaces stays
                    // whole: "click Save As" gives the command click and the argument "Save As".
                    string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                    string arg = parts.Length > 1 ? parts[1] : "";
                    // Answers go straight to the queue on this reader thread, not through the main
                    // queue, so an answer can be given before the command that raises the alert.
                    if (parts[0] == "answer")
                        NSAlert.Answers.Enqueue(arg);
                    else if (parts[0].Length > 0)
                        MainQueue.BeginInvoke(() => Run(parts[0], arg));
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        static NSObject Front() => NSApplication.Fronts.LastOrDefault();

        static void Run(string command, string arg)
        {
            try
            {
                NSObject front = Front();
                object target = front is NSPopover pop ? (object)pop.ContentViewController : (front as NSWindow)?.WindowController;
                if (command == "menu")
                {
                    NSMenuItem item = NSStatusBar.SystemStatusBar.Items.SelectMany(i => i.Menu?.Items ?? new List<NSMenuItem>()).FirstOrDefault(i => i.Title == arg);
                    Trace.Write("menu \"" + arg + "\"" + (item == null ? " not found" : ""));
                    item?.Click();
                }
                else if (command == "action" && target != null)
                {
                    // First throws when no method of the controller carries the selector, and the
                    // catch below prints that as a failed command.
                    MethodInfo m = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).First(x => x.GetCustomAttribute<ActionAttribute>()?.Selector == arg);
                    Trace.Write("action " + arg);
                    m.Invoke(target, new object[] { new NSObject() });
                }
                else if (command == "click")
                {
                    NSButton button = Views(front is NSPopover p2 ? p2.ContentViewController.View : null).OfType<NSButton>().FirstOrDefault(b => b.Title == arg && !b.Hidden);
                    Trace.Write("click \"" + arg + "\"" + (button == null ? " not found" : ""));
                    button?.Click();
                }
                else if (command == "show")
                {
                    Show(target, "");
                }
            }
            catch (Exception ex)
            {
                Trace.Write(command + " " + arg + " failed: " + (ex.InnerException ?? ex));
            }
        }

        static IEnumerable<NSView> Views(NSView root)
        {
            if (root == null)
                yield break;
            yield return root;
            foreach (NSView v in root.Subviews.SelectMany(Views))
                yield return v;
        }

        /// <summary>Prints the text, state and row count of the front controller's outlets (and theirs).</summary>
        static void Show(object owner, string indent)
        {
            if (owner == null)
                return;
            foreach (PropertyInfo outlet in NibLoader.Outlets(owner))
            {
                object v = outlet.GetValue(owner);
                string text = v is NSTextField tf ? "\"" + tf.StringValue + "\"" : v is NSButton b ? b.State.ToString() : v is NSTableView tv ? (tv.DataSource?.GetRowCount(tv) ?? 0) + " rows" : "";
                Trace.Write(indent + outlet.Name + (((v as NSView)?.Hidden ?? false) ? " (hidden)" : "") + " " + text);
                if (v != null && v.GetType().Namespace != typeof(NSView).Namespace)
                    Show(v, indent + "  ");
            }
        }
    }

    /// <summary>Runs programs; there is no Finder or LaunchServices here.</summary>
    public class NSWorkspace : NSObject
    {
        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        /// <summary>Starts the program at the path (an executable file here); false when there is none.</summary>
        public bool LaunchApplication(string application)
        {
            Trace.Write("launch " + application);
            if (!File.Exists(application))
                return false;
            // Starts something only when given the path of an existing file. AppKit also accepts
            // an application's name and finds the application itself; here a bare name gives
            // false.
            Process.Start(new ProcessStartInfo(application) { UseShellExecute = false }).Dispose();
            return true;
        }

        public void NoteFileSystemChanged(string path) { Trace.Write("file system changed: " + path); }

        /// <summary>No application handles URLs here.</summary>
        public bool OpenUrl(NSUrl url)
        {
            Trace.Write("no application opens " + url.AbsoluteString);
            return false;
        }

        /// <summary>/Applications/&lt;name&gt;.app when it exists, else null.</summary>
        public string FullPathForApplication(string appName)
        {
            string path = Path.Combine("/Applications", appName + ".app");
            return Directory.Exists(path) ? path : null;
        }
    }

    /// <summary>The running instances of this program (by its bundle id, Info.plist beside it); other apps do not run here.</summary>
    public class NSRunningApplication : NSObject
    {
        readonly int pid;
        NSRunningApplication(int pid) { this.pid = pid; }

        public static NSRunningApplication[] GetRunningApplications(string bundleIdentifier)
        {
            if (bundleIdentifier != NSBundle.MainBundle.BundleIdentifier || !Directory.Exists("/proc"))
                return new NSRunningApplication[0];
            // Same runner (argv[0]) and the same program among the arguments.
            string exe = Assembly.GetEntryAssembly().Location;
            string runner = File.ReadAllText("/proc/self/cmdline").Split('\0')[0];
            var apps = new List<NSRunningApplication>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int id;
                try
                {
                    string[] args = int.TryParse(Path.GetFileName(dir), out id) ? File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0') : new string[0];
                    if (args.Length > 1 && args[0] == runner && args.Contains(exe))
                        apps.Add(new NSRunningApplication(id));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return apps.ToArray();
        }

        public bool Terminated
        {
            get { try { return Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return true; } }
        }

        /// <summary>
        /// Kills the process at once, which AppKit does only in ForceTerminate; AppKit's Terminate
        /// asks the application to quit.
        /// </summary>
        public void Terminate() { try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } }
        /// <summary>
        /// Does nothing here, and Activate below only reports whether the process is still alive.
        /// </summary>
        public void Hide() { }
        public bool Activate(NSApplicationActivationOptions options) => !Terminated;
    }

    public class NSScreen : NSObject
    {
        public static NSScreen MainScreen { get; } = new NSScreen();
        /// <summary>
        /// A fixed 1440 by 900 screen. The status bar places its items from this height.
        /// </summary>
        public CGRect Frame { get; } = new CGRect(0, 0, 1440, 900);
    }

    public class NSColor : NSObject
    {
        public static NSColor WindowBackground { get; } = new NSColor();
        public static NSColor Clear { get; } = new NSColor();
        public static NSColor Black { get; } = new NSColor();
        public static NSColor White { get; } = new NSColor();
        public static NSColor FromCGColor(CGColor cgColor) => new NSColor();
        public void SetFill() { }
    }

    /// <summary>An image file &lt;name&gt;.png beside the program; null when there is none.</summary>
    public class NSImage : NSObject
    {
        public static NSImage ImageNamed(string name) => File.Exists(Path.Combine(NSBundle.MainBundle.BundlePath, name + ".png")) ? new NSImage() : null;
    }

    /// <summary>Nothing draws here: there is never a current context.</summary>
    public class NSGraphicsContext : NSObject
    {
        public static NSGraphicsContext CurrentContext => null;
        public CGContext CGContext => null;
    }

    public class NSBezierPath : NSObject
    {
        public static NSBezierPath FromRoundedRect(CGRect rect, nfloat xRadius, nfloat yRadius) => new NSBezierPath();
        public static void ClipRect(CGRect rect) { }
        public void Fill() { }
        public void Stroke() { }
    }

    public class NSGradient : NSObject
    {
        public NSGradient(NSColor startingColor, NSColor endingColor) { }
        public void DrawInBezierPath(NSBezierPath path, nfloat angle) { }
    }

    public class NSLayoutConstraint : NSObject
    {
        /// <summary>
        /// Keeps only the constant. The views, attributes, relation and multiplier are dropped, and
        /// no layout is ever computed from constraints here.
        /// </summary>
        public static NSLayoutConstraint Create(NSObject view1, NSLayoutAttribute attribute1, NSLayoutRelation relation, NSObject view2, NSLayoutAttribute attribute2, nfloat multiplier, nfloat constant)
            => new NSLayoutConstraint { Constant = constant };
        public nfloat Constant { get; set; }
    }

    public class NSNib : NSObject
    {
        public NSNib(string nibName, NSBundle bundle) { Name = nibName; }
        public string Name { get; }
    }

    public class NSView : NSResponder
    {
        readonly List<NSView> subviews = new List<NSView>();
        readonly List<NSLayoutConstraint> constraints = new List<NSLayoutConstraint>();
        CGRect frame;
        internal NSWindow window;

        public NSView() { }
        public NSView(CGRect frameRect) { Frame = frameRect; }
        public NSView(IntPtr handle) : base(handle) { }
        public NSView(NSCoder coder) { }

        public virtual void DrawRect(CGRect dirtyRect) { }
        public NSView Superview { get; private set; }
        public NSView[] Subviews => subviews.ToArray();
        public void AddSubview(NSView aView)
        {
            aView.RemoveFromSuperview();
            subviews.Add(aView);
            aView.Superview = this;
        }
        public void RemoveFromSuperview()
        {
            Superview?.subviews.Remove(this);
            Superview = null;
        }
        public void AddConstraints(NSLayoutConstraint[] constraints) { this.constraints.AddRange(constraints); }
        public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;
        public bool Hidden { get; set; }
        public CGRect Frame
        {
            get { return frame; }
            set { frame = value; Bounds = new CGRect(0, 0, value.Width, value.Height); }
        }
        public CGRect Bounds { get; set; }
        public string Identifier { get; set; }
        public NSWindow Window => window ?? Superview?.Window;
        public bool WantsLayer { get; set; }
        public CoreAnimation.CALayer Layer { get; set; }
        public bool NeedsLayout { get; set; }
        public string ToolTip { get; set; }
    }

    public class NSControl : NSView
    {
        public string StringValue { get; set; } = "";
        public NSFormatter Formatter { get; set; }
        public nint Tag { get; set; }
        public bool AllowsExpansionToolTips { get; set; }
        public event EventHandler Activated;
        internal void RaiseActivated() { Activated?.Invoke(this, EventArgs.Empty); }
    }

    public class NSTextField : NSControl
    {
        public bool Bordered { get; set; } = true;
        public NSColor BackgroundColor { get; set; }
        public NSColor TextColor { get; set; }
        public NSLineBreakMode LineBreakMode { get; set; }
        public bool Editable { get; set; } = true;
        /// <summary>
        /// Never raised here: no command edits a text field, so a handler on it does not run.
        /// </summary>
        public event EventHandler Changed;
    }

    public class NSTextFieldDelegate : NSObject { }

    public class NSButton : NSControl
    {
        NSButtonType type = NSButtonType.MomentaryPushIn;
        public void SetButtonType(NSButtonType aType) { type = aType; }
        public string Title { get; set; } = "";
        public NSCellStateValue State { get; set; }
        public NSBezelStyle BezelStyle { get; set; }
        public bool Bordered { get; set; } = true;
        public NSImage Image { get; set; }

        /// <summary>A user's click: radio buttons turn on, then the action runs.</summary>
        internal void Click()
        {
            // Only this button turns on. AppKit would also turn off the other radio buttons that
            // share its superview and action; here they keep their state.
            if (type == NSButtonType.Radio)
                State = NSCellStateValue.On;
            RaiseActivated();
        }
    }

    public class NSImageView : NSControl
    {
        public NSImage Image { get; set; }
    }

    public class NSProgressIndicator : NSView
    {
        public NSProgressIndicator() { }
        public NSProgressIndicator(IntPtr handle) : base(handle) { }
        public NSProgressIndicator(NSCoder coder) : base(coder) { }
        public double DoubleValue { get; set; }
        public double MinValue { get; set; } = 0;
        public double MaxValue { get; set; } = 100;
    }

    /// <summary>Asks its delegate for the views of the rows it is told about, as AppKit does for visible rows.</summary>
    public class NSTableView : NSControl
    {
        readonly Dictionary<string, NSNib> nibs = new Dictionary<string, NSNib>();
        public NSTableViewDataSource DataSource { get; set; }
        public NSTableViewDelegate Delegate { get; set; }
        public NSTableViewSelectionHighlightStyle SelectionHighlightStyle { get; set; }
        public nint SelectedRow { get; set; } = -1;
        public void RegisterNib(NSNib nib, string identifier) { nibs[identifier] = nib; }
        /// <summary>
        /// Builds a new view on every call from the class registered under the nib's name. Nothing
        /// is reused, the owner is ignored and no outlets are filled. An identifier that was never
        /// registered throws KeyNotFoundException, where AppKit gives null.
        /// </summary>
        public NSView MakeView(string identifier, NSObject owner) => (NSView)NibLoader.Create(NibLoader.Registered(nibs[identifier].Name));
        public void ReloadData()
        {
            // Asks for the view of every row, not just the visible ones, and drops the views it
            // gets back. Nothing here ever calls the delegate's SelectionDidChange.
            nint rows = DataSource?.GetRowCount(this) ?? 0;
            for (int row = 0; row < rows; row++)
                Delegate?.GetViewForItem(this, null, row);
        }
        public void ReloadData(NSIndexSet rowIndexes, NSIndexSet columnIndexes) { Delegate?.GetViewForItem(this, null, rowIndexes.Index); }
        public void BeginUpdates() { }
        public void EndUpdates() { }
        /// <summary>
        /// Removing rows asks the delegate nothing, unlike InsertRows and the two-argument
        /// ReloadData, which ask for the view of the row at indexes.Index.
        /// </summary>
        public void RemoveRows(NSIndexSet indexes, NSTableViewAnimation withAnimation) { }
        public void InsertRows(NSIndexSet indexes, NSTableViewAnimation withAnimation) { Delegate?.GetViewForItem(this, null, indexes.Index); }
    }

    public class NSTableViewDataSource : NSObject
    {
        public virtual nint GetRowCount(NSTableView tableView) => 0;
    }

    public class NSTableViewDelegate : NSObject
    {
        public virtual NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row) => null;
        public virtual void SelectionDidChange(NSNotification notification) { }
    }

    public class NSTableColumn : NSObject { }

    public class NSTableCellView : NSView
    {
        public NSTableCellView(IntPtr handle) : base(handle) { }
        public NSTableCellView(NSCoder coder) : base(coder) { }
    }

    public class NSWindow : NSResponder
    {
        public NSWindow() { }
        public NSWindow(IntPtr handle) : base(handle) { }
        public NSWindow(NSCoder coder) { }

        public string Title { get; set; } = "";
        public NSWindowLevel Level { get; set; }
        public NSWindowDelegate Delegate { get; set; }
        public CGRect Frame { get; private set; }
        internal NSWindowController WindowController { get; set; }
        public void SetFrame(CGRect frameRect, bool display) { Frame = frameRect; }
        public CGRect ConvertRectToScreen(CGRect aRect) => new CGRect(aRect.X + Frame.X, aRect.Y + Frame.Y, aRect.Width, aRect.Height);
        /// <summary>
        /// Closes at once. AppKit's PerformClose would first ask the delegate whether the window
        /// should close.
        /// </summary>
        public virtual void PerformClose(NSObject sender) { Close(); }

        /// <summary>Tells the delegate the window will close, then takes it off the screen.</summary>
        public void Close()
        {
            Delegate?.WillClose(new NSNotification(this));
            NSApplication.Fronts.Remove(this);
            Trace.Write("window \"" + Title + "\" closed");
        }
    }

    public class NSWindowDelegate : NSObject
    {
        public virtual void WillClose(NSNotification notification) { }
    }

    public class NSWindowController : NSResponder
    {
        readonly string nibName;
        NSWindow window;

        public NSWindowController() { }
        public NSWindowController(IntPtr handle) : base(handle) { }
        public NSWindowController(NSCoder coder) { }
        public NSWindowController(string windowNibName) { nibName = windowNibName; }

        /// <summary>Loads the window nib on first use: WindowWillLoad, the nib (outlets, AwakeFromNib), WindowDidLoad.</summary>
        public virtual NSWindow Window
        {
            get
            {
                if (window == null && nibName != null)
                {
                    WindowWillLoad();
                    window = (NSWindow)NibLoader.Load(nibName, this, typeof(NSWindow))[0];
                    window.WindowController = this;
                    AwakeFromNib();
                    window.AwakeFromNib();
                    WindowDidLoad();
                }
                return window;
            }
        }

        public virtual void WindowWillLoad() { }
        public virtual void WindowDidLoad() { }

        public void ShowWindow(NSObject sender)
        {
            NSApplication.Fronts.Add(Window);
            Trace.Write("window \"" + Window.Title + "\" shown");
        }
    }

    public class NSViewController : NSResponder
    {
        readonly string nibName;
        NSView view;

        public NSViewController(IntPtr handle) : base(handle) { }
        public NSViewController(NSCoder coder) { }
        public NSViewController(string nibNameOrNull, NSBundle nibBundleOrNull) { nibName = nibNameOrNull; }

        /// <summary>Loads the view nib on first use: the nib (root view, outlets, AwakeFromNib), then ViewDidLoad.</summary>
        public virtual NSView View
        {
            get
            {
                if (view == null && nibName != null)
                {
                    view = (NSView)NibLoader.Load(nibName, this, typeof(NSView))[0];
                    AwakeFromNib();
                    ViewDidLoad();
                }
                return view;
            }
            set { view = value; }
        }

        public virtual void ViewDidLoad() { }
        public virtual void ViewDidAppear() { }
        public virtual void ViewWillDisappear() { }
        public virtual void ViewDidDisappear() { }
    }

    public class NSPopover : NSResponder
    {
        bool shown;
        public NSViewController ContentViewController { get; set; }
        /// <summary>
        /// Only stored: nothing here closes a Semitransient popover on an outside click, so it
        /// stays up until Close.
        /// </summary>
        public NSPopoverBehavior Behavior { get; set; }

        /// <summary>Puts the content view in a popover window beside the anchor, then tells the controller it appeared.</summary>
        public void Show(CGRect relativeToRect, NSView positioningView, NSRectEdge preferredEdge)
        {
            NSView content = ContentViewController.View;
            CGRect anchor = positioningView.Window?.ConvertRectToScreen(relativeToRect) ?? relativeToRect;
            content.window = new NSWindow();
            // The popover window gets a fixed 370 by 150 frame just below the anchor, whatever the
            // content's size. For example, an anchor at y 878 puts the popover at y 728.
            content.window.SetFrame(new CGRect(anchor.X, anchor.Y - 150, 370, 150), false);
            shown = true;
            NSApplication.Fronts.Add(this);
            Trace.Write("popover shows " + content.GetType().Name);
            ContentViewController.ViewDidAppear();
        }

        public void Close()
        {
            if (!shown)
                return;
            shown = false;
            ContentViewController.ViewWillDisappear();
            NSApplication.Fronts.Remove(this);
            ContentViewController.ViewDidDisappear();
            Trace.Write("popover closed");
        }
    }

    public class NSAlert : NSObject
    {
        readonly List<string> buttons = new List<string>();

        /// <summary>The answers RunModal gives, in turn: a button title or a return code (1000 = first button). Filled from env XAMARINMAC_ALERT_ANSWERS (comma-separated) and by the run.</summary>
        public static readonly System.Collections.Concurrent.ConcurrentQueue<string> Answers = new System.Collections.Concurrent.ConcurrentQueue<string>(
            (Environment.GetEnvironmentVariable("XAMARINMAC_ALERT_ANSWERS") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

        public string MessageText { get; set; }
        public string InformativeText { get; set; }
        public NSAlertStyle AlertStyle { get; set; }
        public NSWindow Window { get; } = new NSWindow();
        public void AddButton(string title) { buttons.Add(title); }

        /// <summary>Returns the next answer of the run; with none, the first (default) button.</summary>
        public nint RunModal()
        {
            string answer;
            int code = 1000;
            if (Answers.TryDequeue(out answer))
                code = buttons.Contains(answer) ? 1000 + buttons.IndexOf(answer) : int.Parse(answer);
            Trace.Write("alert \"" + MessageText + "\" [" + string.Join("/", buttons) + "] -> " + (code >= 1000 && code - 1000 < buttons.Count ? buttons[code - 1000] : code.ToString()));
            return code;
        }
    }

    public class NSStatusBar : NSObject
    {
        internal readonly List<NSStatusItem> Items = new List<NSStatusItem>();
        public static NSStatusBar SystemStatusBar { get; } = new NSStatusBar();

        /// <summary>A status item whose button sits in the menu bar at the top of the main screen.</summary>
        public NSStatusItem CreateStatusItem(nfloat length)
        {
            var item = new NSStatusItem();
            item.Button.window = new NSWindow();
            // Items are placed right to left from x 1200, 30 points apart whatever their widths,
            // on a 22-point bar at the top of the fixed screen, so the second item sits at x 1170,
            // y 878. AppKit's special lengths -1 (variable) and -2 (square) are not handled and
            // are used as the width as they stand.
            item.Button.window.SetFrame(new CGRect(1200 - 30 * Items.Count, NSScreen.MainScreen.Frame.Height - 22, length, 22), false);
            item.Button.Frame = new CGRect(0, 0, length, 22);
            Items.Add(item);
            return item;
        }
    }

    public class NSStatusItem : NSObject
    {
        public NSStatusBarButton Button { get; } = new NSStatusBarButton();
        public NSMenu Menu { get; set; }
    }

    public class NSStatusBarButton : NSButton { }

    public class NSMenu : NSObject
    {
        internal readonly List<NSMenuItem> Items = new List<NSMenuItem>();
        public void AddItem(NSMenuItem newItem) { Items.Add(newItem); }
    }

    public class NSMenuItem : NSObject
    {
        public NSMenuItem(string title, EventHandler handler) { Title = title; Activated += handler; }
        NSMenuItem() { }
        public static NSMenuItem SeparatorItem => new NSMenuItem();
        public string Title { get; set; } = "";
        public event EventHandler Activated;
        internal void Click() { Activated?.Invoke(this, EventArgs.Empty); }
    }
}
