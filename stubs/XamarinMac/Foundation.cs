// Plain stand-in for Xamarin.Mac (not served; no macOS here): Foundation with only the members the Mac
// app calls. It draws nothing. NSObject's main-thread calls go through one queue that
// NSApplication.Main runs; NSDictionary reads and writes plist files (plist-cil); NSBundle.MainBundle is the
// program's folder (Info.plist beside the executable).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        /// <summary>
        /// The selector is discarded in this stub, while Xamarin.Mac's ExportAttribute keeps it in
        /// its Selector property.
        /// </summary>
        public ExportAttribute(string selector) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string selector) { Selector = selector; }
        public string Selector { get; set; }
    }

    /// <summary>
    /// The main thread's work queue: the thread that runs NSApplication.Main (or first called Init)
    /// is the main thread; other threads queue work for it.
    /// </summary>
    static class MainQueue
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        internal static Thread MainThread;

        internal static void Invoke(Action action)
        {
            // Until MainThread is set, the action runs inline on whichever thread calls, unlike
            // Xamarin.Mac, which always runs it on the main thread; an exception from queued work
            // is rethrown on the caller with its stack trace kept.
            if (MainThread == null || Thread.CurrentThread == MainThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() => { try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        internal static void BeginInvoke(Action action)
        {
            // With no main thread set, work goes to the thread pool and may run at once on any
            // thread, rather than on the main thread as in Xamarin.Mac.
            if (MainThread == null)
                ThreadPool.QueueUserWorkItem(_ => action());
            else
                queue.Add(action);
        }

        /// <summary>Runs queued work on the calling (main) thread until stop() is true.</summary>
        internal static void Run(Func<bool> stop)
        {
            while (!stop())
            {
                Action action;
                if (queue.TryTake(out action, 100))
                    action();
            }
        }
    }

    public class NSObject : IDisposable
    {
        public NSObject() { }
        /// <summary>
        /// The handle is ignored here; Xamarin.Mac wraps the native object it points to.
        /// </summary>
        public NSObject(IntPtr handle) { }
        public virtual void AwakeFromNib() { }
        public void InvokeOnMainThread(Action action) { MainQueue.Invoke(action); }
        public void BeginInvokeOnMainThread(Action action) { MainQueue.BeginInvoke(action); }
        public virtual string Description => GetType().Name;
        public virtual string DebugDescription => Description;
        public virtual void SetValueForKey(NSObject value, NSString key) { }
        /// <summary>
        /// Dispose does nothing in this stub, while Xamarin.Mac releases the native object.
        /// </summary>
        public void Dispose() { }
        public override string ToString() => Description;
    }

    public class NSCoder : NSObject { }

    public class NSString : NSObject
    {
        readonly string value;
        public NSString(string str) { value = str; }
        public override string Description => value;
        public override bool Equals(object obj) => obj is NSString s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public class NSArray : NSObject
    {
        internal NSArray(IEnumerable<object> items) { Items = items.ToArray(); }
        internal object[] Items { get; }
    }

    public class NSNotification : NSObject
    {
        public NSNotification(NSObject obj) { Object = obj; }
        public NSObject Object { get; }
    }

    public class NSDate : NSObject
    {
        readonly DateTime time;
        NSDate(DateTime t) { time = t; }
        public static NSDate Now => new NSDate(DateTime.UtcNow);
        public double GetSecondsSince(NSDate anotherDate) => (time - anotherDate.time).TotalSeconds;
        public NSDate AddSeconds(double seconds) => new NSDate(time.AddSeconds(seconds));
    }

    public class NSThread : NSObject
    {
        public static void SleepFor(double seconds) { Thread.Sleep(TimeSpan.FromSeconds(seconds)); }
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string urlString) { AbsoluteString = urlString; }
        public string AbsoluteString { get; }
        public override string Description => AbsoluteString;
    }

    public class NSBundle : NSObject
    {
        NSBundle(string path, string infoPlist)
        {
            BundlePath = path;
            BundleIdentifier = NSDictionary.FromFile(infoPlist)?.ObjectForKey(new NSString("CFBundleIdentifier"))?.Description;
        }

        /// <summary>The program's folder; its Info.plist lies beside the executable.</summary>
        public static NSBundle MainBundle { get; } = new NSBundle(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Info.plist"));

        /// <summary>An .app folder (Contents/Info.plist); null when there is none.</summary>
        public static NSBundle FromPath(string path) => Directory.Exists(path) ? new NSBundle(path, Path.Combine(path, "Contents", "Info.plist")) : null;

        public string BundlePath { get; }
        public string BundleIdentifier { get; }

        /// <summary>There are no nib files: "loading" one makes the owner's [Outlet] objects (AppKit.NibLoader).</summary>
        public bool LoadNibNamed(string nibName, NSObject owner, out NSArray topLevelObjects)
        {
            topLevelObjects = new NSArray(AppKit.NibLoader.Load(nibName, owner));
            return true;
        }
    }

    /// <summary>A dictionary of NSString keys and values, read from and written to XML plist files.</summary>
    public class NSDictionary : NSObject
    {
        internal readonly List<KeyValuePair<NSObject, NSObject>> entries = new List<KeyValuePair<NSObject, NSObject>>();

        public NSObject[] Keys => entries.Select(e => e.Key).ToArray();

        public NSObject ObjectForKey(NSObject key) => entries.FirstOrDefault(e => e.Key.Equals(key)).Value;

        /// <summary>Null when the file is missing or is not a plist dictionary.</summary>
        public static NSDictionary FromFile(string path) => Read(new NSDictionary(), path);

        internal static T Read<T>(T dict, string path) where T : NSDictionary
        {
            try
            {
                foreach (var e in (Claunia.PropertyList.NSDictionary)Claunia.PropertyList.PropertyListParser.Parse(path))
                    dict.entries.Add(new KeyValuePair<NSObject, NSObject>(new NSString(e.Key), new NSString(e.Value.ToString())));
                return dict;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool WriteToFile(string path, bool useAuxiliaryFile)
        {
            var dict = new Claunia.PropertyList.NSDictionary();
            foreach (var e in entries)
                dict.Add(e.Key.Description, e.Value.Description);
            try
            {
                string temp = useAuxiliaryFile ? path + ".tmp" : path;
                Claunia.PropertyList.PropertyListParser.SaveAsXml(dict, new FileInfo(temp));
                if (useAuxiliaryFile)
                {
                    File.Copy(temp, path, true);
                    File.Delete(temp);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class NSMutableDictionary : NSDictionary
    {
        public static new NSMutableDictionary FromFile(string path) => Read(new NSMutableDictionary(), path);

        public void Add(NSObject key, NSObject value)
        {
            entries.RemoveAll(e => e.Key.Equals(key));
            entries.Add(new KeyValuePair<NSObject, NSObject>(key, value));
        }

        public override void SetValueForKey(NSObject value, NSString key) { Add(key, value); }
    }

    public struct NSOperatingSystemVersion
    {
        public nint Major;
        public nint Minor;
    }

    /// <summary>Reports the version of the system it runs on (not macOS here).</summary>
    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

        public NSOperatingSystemVersion OperatingSystemVersion
        {
            get
            {
                Version v = Environment.OSVersion.Version;
                return new NSOperatingSystemVersion { Major = v.Major, Minor = v.Minor };
            }
        }
    }

    /// <summary>No global defaults exist here (e.g. no "AppleInterfaceStyle": light mode).</summary>
    public class NSUserDefaults : NSObject
    {
        public static NSUserDefaults StandardUserDefaults { get; } = new NSUserDefaults();
        public string StringForKey(string defaultName) => null;
    }

    /// <summary>No other process posts distributed notifications here, so observers never hear anything.</summary>
    public class NSDistributedNotificationCenter : NSObject
    {
        static readonly NSDistributedNotificationCenter center = new NSDistributedNotificationCenter();
        public static NSDistributedNotificationCenter GetDefaultCenter() => center;
        public void AddObserver(NSObject observer, ObjCRuntime.Selector aSelector, string aName, NSObject anObject) { }
        public void RemoveObserver(NSObject observer, string aName, NSObject anObject) { }
    }

    public class NSFormatter : NSObject { }

    public class NSNumberFormatter : NSFormatter
    {
        public virtual bool IsPartialStringValid(string partialString, out string newString, out NSString error)
        {
            newString = partialString;
            error = null;
            return true;
        }
    }

    public class NSIndexSet : NSObject
    {
        public NSIndexSet(nint value) { Index = value; }
        public nint Index { get; }
    }
}
