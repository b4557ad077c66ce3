namespace Boundaries
{
    /// <summary>
    /// Four edges set one at a time, plus one call clearing them all.
    /// </summary>
    public interface IBoundaries
    {
        int Left
        {
            get;
            set;
        }

        int Top
        {
            get;
            set;
        }

        int Right
        {
            get;
            set;
        }

        int Bottom
        {
            get;
            set;
        }

        void ClearBoundaries();
    }
}
