using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Analyze.Daylighting;
using SDF;
using Xunit;
using File = System.IO.File;

namespace Tests
{
    public class DaylightingTests
    {
        /// <summary>
        /// Writes a grid whose sample n, at column x and row y, has illuminance (1, 2, 3) x 10000 n, normal
        /// (0, 0, n) and position (x, y, 5).
        /// </summary>
        private static string Grid(uint width, uint height)
        {
            var illuminance = new float[height, width, 3];
            var normals = new float[height, width, 3];
            var positions = new float[height, width, 3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int n = y * (int)width + x;
                    for (int c = 0; c < 3; c++)
                    {
                        illuminance[y, x, c] = (c + 1) * 10000f * n;
                    }
                    normals[y, x, 2] = n;
                    positions[y, x, 0] = x;
                    positions[y, x, 1] = y;
                    positions[y, x, 2] = 5;
                }
            }
            var file = new SDFFile();
            file.AddPlane(width, height, new Dictionary<string, float[,,]>
            {
                ["FOREGROUND_RGB_F"] = illuminance, ["NORMAL_XYZ_F"] = normals, ["POSITION_XYZ_F"] = positions
            });
            var path = Path.GetTempFileName();
            file.Save(path);
            return path;
        }

        [Fact]
        public void ParseReadsTheGridRowByRow()
        {
            var results = DaylightingResults.Parse(Grid(3, 2));

            Assert.Equal(new uint[] { 3, 2 }, results.Resolution);
            Assert.Equal("DaylightingData (XResolution = 3, YResolution = 2)", results.ToString());
            Assert.Equal(Enumerable.Range(0, 6).Select(n => 10000.0 * n), results.IlluminanceValues().Select(i => i.R));
            Assert.Equal(Enumerable.Range(0, 6).Select(n => 30000.0 * n), results.IlluminanceValues().Select(i => i.B));
            Assert.Equal(Enumerable.Range(0, 6).Select(n => (double)n), results.Normals().Select(v => v.Z));
            Assert.Equal(new[] { "0 0 5", "1 0 5", "2 0 5", "0 1 5", "1 1 5", "2 1 5" },
                results.Points().Select(p => p.X + " " + p.Y + " " + p.Z));
        }

        [Fact]
        public void ColorsAndImageScaleByTheClampAndCapAt255()
        {
            var results = DaylightingResults.Parse(Grid(3, 2));

            var colors = results.Colors(60000).ToList();
            Assert.Equal(new[] { 0, 42, 85, 127, 170, 212 }, colors.Select(c => c.Red));
            Assert.Equal(new[] { 0, 85, 170, 255, 255, 255 }, colors.Select(c => c.Green));
            Assert.All(colors, c => Assert.Equal(255, c.Alpha));
            using (var image = results.ToImage(60000))
            {
                Assert.Equal(3, image.Width);
                Assert.Equal(2, image.Height);
                var pixel = image.GetPixel(1, 1);
                Assert.Equal(new[] { 170, 255, 255 }, new int[] { pixel.R, pixel.G, pixel.B });
            }
            Assert.StartsWith("Your clamp value was very small", Assert.Throws<Exception>(() => results.ToImage(0.0005)).Message);
        }

        [Fact]
        public void AnEmptyGridThrowsOnEveryValue()
        {
            var results = DaylightingResults.Parse(Grid(0, 2));
            var calls = new Action[]
            {
                () => results.IlluminanceValues().ToList(), () => results.Colors().ToList(), () => results.Normals().ToList(),
                () => results.Points().ToList(), () => results.ToImage()
            };

            Assert.All(calls, call => Assert.Equal("The Daylighting Grid was unexpectedly empty!", Assert.Throws<Exception>(call).Message));
        }

        [Fact]
        public void ParseRefusesNullMissingAndForeignFiles()
        {
            var foreign = Path.GetTempFileName();
            File.WriteAllText(foreign, "not a grid");

            Assert.Throws<ArgumentNullException>(() => DaylightingResults.Parse(null));
            Assert.Throws<ArgumentException>(() => DaylightingResults.Parse(foreign + ".missing"));
            Assert.Equal("Could not open the file", Assert.Throws<Exception>(() => DaylightingResults.Parse(foreign)).Message);
        }
    }
}
