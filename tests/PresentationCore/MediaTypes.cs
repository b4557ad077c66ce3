/*
 * Test-only stand-in for the PresentationCore assembly, which these Linux machines can't load (the
 * WPF runtime is Windows-only). It names the one type that the settings model's colour signatures
 * use, so that the tests can load those classes; nothing here draws.
 */
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }
}
