/*
 * A rectangle on screen that the anchor engine places or avoids. As the engines fill it, Anchor
 * holds x, GetLeft y, GetTop width and GetRight height.
 */
namespace ScreenPositioning
{
    public interface IAnchorPosition
    {
        int Anchor { get; set; }

        int GetLeft();

        void SetLeft(int value);

        int GetTop();

        int GetRight();

        /// <summary>Reads the current bounds again.</summary>
        void Apply();
    }
}
