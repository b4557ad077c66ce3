namespace Resizing
{
    /// <summary>
    /// Its only member is 4, so default(ResizeKind) matches no member.
    /// </summary>
    public enum ResizeKind
    {
        Shrink = 4,
    }
}
