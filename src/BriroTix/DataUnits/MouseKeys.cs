namespace BriroTix.DataUnits
{
    /// <summary>
    /// The mouse part of a MouseHotKey; None means no mouse hotkey.
    /// </summary>
    public enum MouseKeys
    {
        None,
        ScrollWheel
    }
}
