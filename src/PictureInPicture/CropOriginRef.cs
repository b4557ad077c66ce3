/*
 * The crop a shrink session had when a crop edit began (PipSession.GetCropOrigin), so the editor
 * can put it back (PipSession.RestoreCropOrigin) or start from it (PipSession.EnterShrinkMode).
 * Edges are in source-window pixels; an empty instance means no crop.
 */
namespace PictureInPicture
{
    public class CropOriginRef
    {
        public bool Enabled { get; set; }
        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }
    }
}
