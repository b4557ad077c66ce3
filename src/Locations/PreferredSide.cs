namespace Locations
{
    /// <summary>
    /// None is 0, so an unset value means no side preference. Default lets the anchor engine try
    /// single-axis moves before diagonal ones.
    /// </summary>
    public enum PreferredSide
    {
        None = 0,
        Left = 1,
        Right = 2,
        Default = 3,
    }
}
