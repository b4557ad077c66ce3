namespace Directions
{
    /// <summary>
    /// Values are implicit, so Left is 0 and a default Direction is Left.
    /// </summary>
    public enum Direction
    {
        Left,
        Right,
        Top,
        Bottom,
    }
}
