/*
 * Holds the screen rectangle and the optional cursor for one accessibility element. The edges are
 * read once at construction, so later moves of the element are not reflected.
 */
namespace ElementRegions
{
    using System.Windows.Input;
    using Interop.UIAutomationClient;

    public class MappedElement
    {
        private Cursor cursor;
        private int height;

        public MappedElement(IUIAutomationElement element, Cursor cursor = null)
        {
            SetCursor(cursor);
            Left = element.CurrentBoundingRectangle.left;
            Right = element.CurrentBoundingRectangle.right;
            Top = element.CurrentBoundingRectangle.top;
            Bottom = element.CurrentBoundingRectangle.bottom;
            // Width and height are derived from the edges. For example, left 100 and right 180
            // give a width of 80. Hit tests treat Right and Bottom as inside, so a point exactly
            // on an edge still counts.
            Width = Right - Left;
            SetHeight(Bottom - Top);
        }
        public Cursor GetCursor() { return cursor; }
        public void SetCursor(Cursor value) { cursor = value; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int Width { get; set; }
        public int GetHeight() { return height; }
        public void SetHeight(int value) { height = value; }
    }
}
