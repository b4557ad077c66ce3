namespace Locations
{
    /// <summary>
    /// None is 0, so an unset value means no side preference.
    /// </summary>
    public enum PreferredSide
    {
        None = 0,
        Left = 1,
        Right = 2,
    }
}
