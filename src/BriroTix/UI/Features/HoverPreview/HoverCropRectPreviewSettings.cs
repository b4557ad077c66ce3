namespace BriroTix.UI.Features.HoverPreview
{
    /// <summary>
    /// Represents hover crop rect preview setting values used by <see cref="BriroTix.Settings"/>.
    /// </summary>
    public class HoverCropRectPreviewSettings
    {
        /// <summary>
        /// Creates a instance of the <see cref="HoverCropRectPreviewSettings"/> class.
        /// </summary>
        /// <param name="other">
        /// The settings instance to copy values from, or <see langword="null"/>.
        /// </param>
        public HoverCropRectPreviewSettings(HoverCropRectPreviewSettings other = null)
        {
            // A null source leaves every property at its default: ColoringScheme false, and all
            // opacities and the duration 0.
            if (other == null)
            {
                return;
            }

            // Every property is a bool or an int, so the copy shares no state with the source.
            // Later edits to either instance do not affect the other.
            ColoringScheme = other.ColoringScheme;

            HoverClientAreaOpacity = other.HoverClientAreaOpacity;

            HoverCropRectOpacity = other.HoverCropRectOpacity;

            UserCropRectOpacity = other.UserCropRectOpacity;

            PreviewTransitionDurationMilliseconds = other.PreviewTransitionDurationMilliseconds;
        }

        /// <summary>
        /// Gets or sets the coloring scheme flag of the preview.
        /// </summary>
        public bool ColoringScheme { get; set; }

        /// <summary>
        /// Gets or sets the opacity used when highlighting the window backdrop area.
        /// </summary>
        public int HoverClientAreaOpacity { get; set; }

        /// <summary>
        /// Gets or sets the opacity used when highlighting the client area of the window.
        /// </summary>
        public int HoverCropRectOpacity { get; set; }

        /// <summary>
        /// Gets or sets the opacity used when highlighting the area of a user defined crop rect.
        /// </summary>
        public int UserCropRectOpacity { get; set; }

        /// <summary>
        /// Gets or sets the duration in milliseconds the preview 
        /// should take when transitioning between crop rects.
        /// </summary>
        public int PreviewTransitionDurationMilliseconds { get; set; }
    }
}
