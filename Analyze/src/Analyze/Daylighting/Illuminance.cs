using System;

using Autodesk.DesignScript.Runtime;

namespace Analyze.Daylighting
{
    /// <summary>
    /// Holds one grid cell's RGB illuminance, in lux per channel.
    /// </summary>
    public class Illuminance
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }

        internal Illuminance(double r, double g, double b)
        {
            this.R = r;
            this.G = g;
            this.B = b;
        }

        public static Illuminance ByRGB(double r, double g, double b)
        {
            return new Illuminance(r, g, b);
        }

        /// <summary>
        /// The weights add up to 1, so equal channels return that same value, e.g. R=G=B=500 gives
        /// 500.
        /// </summary>
        public double ToSRGB()
        {
            // ITU-709 luminance formula
            return 0.2126 * this.R + 0.7152 * this.G + 0.0722 * this.B;
        }

        /// <summary>
        /// Convert a value of lux to a value of footcandles.
        /// </summary>
        /// <param name="luxValue">Value in units of lux to convert</param>
        public static double ToFootCandles(double luxValue)
        {
            // One foot-candle is about 10.764 lux, so this factor is its reciprocal, e.g. 1000 lux
            // gives about 92.9 fc.
            return luxValue * 0.0929030436;
        }

        public override string ToString()
        {
            return string.Format("Illuminance(R = {0}, G = {1}, B = {2}) lux", this.R.ToString("G4"), this.G.ToString("G4"), this.B.ToString("G4"));
        }
    }
}
