namespace BriroTix.DataUnits
{
    public class Color
    {
        public Color() { }

        public Color(System.Windows.Media.Color color, bool useAlpha = false)
        {
            // Alpha is forced to 255 unless useAlpha is true, so a translucent source colour comes
            // out fully opaque.
            this.A = useAlpha ? color.A : 255;
            this.R = color.R;
            this.G = color.G;
            this.B = color.B;
        }
        public Color(int r, int g, int b, int a = 255)
        {
            this.R = r;
            this.G = g;
            this.B = b;
            this.A = a;
        }

        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
        public int A { get; set; }

        public System.Windows.Media.Color AsWindowsMediaColor()
        {
            // In an unchecked context each cast keeps only the low 8 bits, so 256 becomes 0 and -1
            // becomes 255.
            return System.Windows.Media.Color.FromArgb((byte)A, (byte)R, (byte)G, (byte)B);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Color color))
                return false;

            return A == color.A && R == color.R && G == color.G && B == color.B;
        }
    }
}
