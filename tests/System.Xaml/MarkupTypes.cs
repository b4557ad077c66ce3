/*
 * Test-only stand-in for the System.Xaml assembly, which these Linux machines can't load (the WPF
 * runtime is Windows-only). It names the interface that the program's generated xaml code
 * implements, so that the tests can load the classes beside it; nothing here reads xaml.
 */
namespace System.Windows.Markup
{
    public interface IComponentConnector
    {
        void Connect(int connectionId, object target);

        void InitializeComponent();
    }
}
