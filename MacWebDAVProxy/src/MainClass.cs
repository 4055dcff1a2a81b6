/*
 * Entry point: initializes AppKit, then hands control to the application's event loop.
 */
using AppKit;

namespace MacWebDAVProxy
{
    static class MainClass
    {
        static void Main(string[] args)
        {
            NSApplication.Init();
            NSApplication.Main(args);
        }
    }
}
