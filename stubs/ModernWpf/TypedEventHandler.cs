// Stand-in for ModernWpfUI's ModernWpf.TypedEventHandler: the delegate of its controls' events.
namespace ModernWpf
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
