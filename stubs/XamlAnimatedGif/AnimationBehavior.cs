// Stand-in for XamlAnimatedGif: AnimationBehavior.SourceUri decodes a GIF into an Image and plays its
// frames, each for the delay the file gives it; GetAnimator returns the Animator that plays them
// (Play, Pause), or null while the Image has no GIF. Frames are shown whole, as decoded, without
// composing them onto the previous frame.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace XamlAnimatedGif
{
    public static class AnimationBehavior
    {
        public static readonly DependencyProperty SourceUriProperty = DependencyProperty.RegisterAttached(
            "SourceUri", typeof(Uri), typeof(AnimationBehavior), new PropertyMetadata(null, OnSourceUriChanged));

        private static readonly DependencyPropertyKey AnimatorPropertyKey = DependencyProperty.RegisterAttachedReadOnly(
            "Animator", typeof(Animator), typeof(AnimationBehavior), new PropertyMetadata(null));

        public static Uri GetSourceUri(Image image) => (Uri)image.GetValue(SourceUriProperty);

        public static void SetSourceUri(Image image, Uri value) => image.SetValue(SourceUriProperty, value);

        public static Animator GetAnimator(DependencyObject obj) => (Animator)obj.GetValue(AnimatorPropertyKey.DependencyProperty);

        private static void OnSourceUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var image = (Image)d;
            GetAnimator(image)?.Pause();
            var animator = e.NewValue == null ? null
                : new Animator(image, new GifBitmapDecoder((Uri)e.NewValue, BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            image.SetValue(AnimatorPropertyKey, animator);
            animator?.Play();
        }
    }

    public class Animator
    {
        private readonly Image image;
        private readonly BitmapDecoder decoder;
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private int frame;

        internal Animator(Image image, BitmapDecoder decoder)
        {
            this.image = image;
            this.decoder = decoder;
            timer.Tick += (s, e) => ShowFrame((frame + 1) % decoder.Frames.Count);
            ShowFrame(0);
        }

        public void Play() => timer.Start();

        public void Pause() => timer.Stop();

        private void ShowFrame(int index)
        {
            frame = index;
            var current = decoder.Frames[index];
            image.Source = current;
            // The GIF delay is in hundredths of a second; a missing or zero delay plays at 10 frames/s.
            var delay = (current.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay") as ushort? ?? 0;
            timer.Interval = TimeSpan.FromMilliseconds(delay > 0 ? delay * 10 : 100);
        }
    }
}
