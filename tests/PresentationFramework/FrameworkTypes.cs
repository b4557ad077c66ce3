/*
 * Test-only stand-in for the PresentationFramework assembly, which these Linux machines can't load
 * (the WPF runtime is Windows-only). It only names the types that the program's non-UI code paths
 * are linked against (the application base class, a window and the startup arguments), so that the
 * tests can load those classes; it has no behaviour, and no test shows a window.
 */
namespace System.Windows
{
    public class Application { }

    public class Window { }

    public class StartupEventArgs : EventArgs
    {
        public string[] Args { get; set; }
    }
}
