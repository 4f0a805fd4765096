using System;
using System.Drawing;

// DS API
using Autodesk.DesignScript.Runtime;
using Autodesk.DesignScript.Geometry;
using DSCore;

using System.Collections.Generic; // For IEnumerable
using System.IO; // For File

// RaaS and SDF stuff
using SDF;

using Color = DSCore.Color;

using RevitRaaS;

namespace Analyze.Daylighting
{
    /// <summary>
    /// A live-link wrapper to surface daylight analysis results from
    /// an SDF file.
    /// </summary>
    public class DaylightingResults
    {
        /// <summary>
        /// Attempt to open a file on disk that is in the SDF format and
        /// analyze it for contents.
        /// </summary>
        /// <param name="path">File that exists on disk.</param>
        /// <returns>DaylightingResults class that contains methods for retrieving
        /// data contained therein such as illuminance or surface normals.</returns>
        public static DaylightingResults Parse(string path)
        {
            // Null is rejected before File.Exists so a missing argument surfaces as
            // ArgumentNullException rather than as a misleading "not a valid path" message.
            if (null == path)
            {
                throw new ArgumentNullException("path");
            }
            if (!System.IO.File.Exists(path))
            {
                throw new ArgumentException("\"" + path + "\" is not a valid path.");
            }

            // Any failure inside the importer is replaced by one generic exception, so the
            // original cause and stack trace are not passed on to the caller.
            try
            {
                return new DaylightingResults(Importer.Import(path));
            }
            catch(Exception)
            {
                throw new Exception("Could not open the file");
            }
        }

        /// <summary>
        /// Every accessor below reads from this one imported file on each call; nothing is cached,
        /// so each call decodes its plane again.
        /// </summary>
        internal SDFFile InternalSDFFile
        {
            get;
            private set;
        }

        internal DaylightingResults(SDFFile file)
        {
            this.InternalSDFFile = file;
        }

        /// <summary>
        /// Illuminance grid resolution in X-dimension.
        /// </summary>
        public uint XResolution
        {
            get
            {
                // Resolution is always taken from plane 0, the same plane every enumerator below
                // iterates.
                return InternalSDFFile.GetPlaneResolution(0)[0];
            }
        }

        /// <summary>
        /// Illuminance grid resolution in Y-dimension.
        /// </summary>
        public uint YResolution
        {
            get
            {
                return InternalSDFFile.GetPlaneResolution(0)[1];
            }
        }

        /// <summary>
        /// The dimensions of the daylighting grid resolution.
        /// </summary>
        public uint[] Resolution
        {
            get
            {
                return new uint[] { this.XResolution, this.YResolution };
            }
        }

        /// <summary>
        /// Get the raw illuminance values that are contained in the results.
        /// </summary>
        public IEnumerable<Illuminance> IlluminanceValues()
        {
            // This is an iterator, so the file is only read when the sequence is enumerated, and
            // the empty-grid exception is raised on first enumeration, not when the method is
            // called.
            var file = this.InternalSDFFile;
            uint index = 0; // PLANE 0 (the 2d illuminance grid)
            var name = file.Planes[index]["FOREGROUND_RGB_F"];

            var resolutions = file.GetPlaneResolution(index);
            SDFPlaneDataFloat3 data = (SDFPlaneDataFloat3)SDFPlaneData.Make(file, name);
            uint xres = resolutions[0];
            uint yres = resolutions[1];

            // A zero width or height means there is no grid to read; this is reported as an error
            // rather than returned as an empty sequence.
            if (0 == resolutions[0] || 0 == resolutions[1])
            {
                throw new Exception("The Daylighting Grid was unexpectedly empty!");
            }

            // Data is indexed [row, column, channel], so rows are outer and output is row-major:
            // for a 3x2 grid the order is (0,0),(1,0),(2,0),(0,1),(1,1),(2,1).
            for (int y = 0; y < yres; y++)
            {
                for (int x = 0; x < xres; x++)
                {
                    yield return new Illuminance(data.Data[y, x, 0], data.Data[y, x, 1], data.Data[y, x, 2]);
                }
            }
        }

        /// <summary>
        /// Get a list of DSCore.Color for each illuminance value, scaled by clamp.
        /// </summary>
        /// <param name="clamp">The maximum value to consider.  Values over this will clamp
        /// to 255.  The default value of 60,000 lux (equivalent to 250,000 lux*h/y in the Revit UI)
        /// is equivalent to an overcast northern sky.</param>
        public IEnumerable<Color> Colors(double clamp=60000) 
        {
            var file = this.InternalSDFFile;
            uint index = 0; // PLANE 0 (the 2d colors grid)
            var name = file.Planes[index]["FOREGROUND_RGB_F"];

            var resolutions = file.GetPlaneResolution(index);
            SDFPlaneDataFloat3 data = (SDFPlaneDataFloat3)SDFPlaneData.Make(file, name);
            uint xres = resolutions[0];
            uint yres = resolutions[1];

            if (0 == resolutions[0] || 0 == resolutions[1])
            {
                throw new Exception("The Daylighting Grid was unexpectedly empty!");
            }

            for (int y = 0; y < yres; y++)
            {
                for (int x = 0; x < xres; x++)
                {
                    // Each channel is scaled linearly so that clamp maps to 255, e.g. 30000 lux
                    // with the default 60000 gives (int)127.5 = 127. Only the upper bound is
                    // clamped, so a negative value or a clamp of zero or below is not guarded here
                    // as it is in ToImage.
                    yield return Color.ByARGB(
                        255,
                        Math.Min(255, (int)(255.0 * (data.Data[y, x, 0] / clamp))),
                        Math.Min(255, (int)(255.0 * (data.Data[y, x, 1] / clamp))),
                        Math.Min(255, (int)(255.0 * (data.Data[y, x, 2] / clamp))));
                }
            }
        }

        /// <summary>
        /// Get a list of Autodesk.DesignScript.Geometry.Vector for each raster's encoded normals,
        /// which point in the direction of the vector from the grid point into the scene.
        /// </summary>
        public IEnumerable<Vector> Normals() 
        {
            var file = this.InternalSDFFile;
            uint index = 0; // PLANE 0 (the 2d normal grid)
            var name = file.Planes[index]["NORMAL_XYZ_F"];

            var resolutions = file.GetPlaneResolution(index);
            SDFPlaneDataFloat3 data = (SDFPlaneDataFloat3)SDFPlaneData.Make(file, name);
            uint xres = resolutions[0];
            uint yres = resolutions[1];

            if (0 == resolutions[0] || 0 == resolutions[1])
            {
                throw new Exception("The Daylighting Grid was unexpectedly empty!");
            }

            for (int y = 0; y < yres; y++)
            {
                for (int x = 0; x < xres; x++)
                {
                    // The normals come from the same plane and grid order as the illuminance
                    // values, so the nth vector pairs with the nth Illuminance.
                    yield return Vector.ByCoordinates(
                        data.Data[y, x, 0],
                        data.Data[y, x, 1],
                        data.Data[y, x, 2]);
                }
            }
        }

        /// <summary>
        /// Get a list of Autodesk.DesignScript.Geometry.Point for each raster point.
        /// </summary>
        public IEnumerable<Autodesk.DesignScript.Geometry.Point> Points() 
        {
            var file = this.InternalSDFFile;
            uint index = 0; // PLANE 0 (the 2d position grid)
            var name = file.Planes[index]["POSITION_XYZ_F"];

            var resolutions = file.GetPlaneResolution(index);
            SDFPlaneDataFloat3 data = (SDFPlaneDataFloat3)SDFPlaneData.Make(file, name);
            uint xres = resolutions[0];
            uint yres = resolutions[1];

            if (0 == resolutions[0] || 0 == resolutions[1])
            {
                throw new Exception("The Daylighting Grid was unexpectedly empty!");
            }

            for (int y = 0; y < yres; y++)
            {
                for (int x = 0; x < xres; x++)
                {
                    // Positions follow the same row-major order, so Points, Normals, Colors and
                    // IlluminanceValues line up index for index.
                    yield return Autodesk.DesignScript.Geometry.Point.ByCoordinates(
                        data.Data[y, x, 0],
                        data.Data[y, x, 1],
                        data.Data[y, x, 2]);
                }
            }
        }

        /// <summary>
        /// Give the current results a quick review using the Bitmap class
        /// </summary>
        /// <param name="clamp">The maximum value to consider.  Values over this will clamp
        ///     to 255.  The default value of 60,000 lux (equivalent to 250,000 lux*h/y in the Revit UI)
        ///     is equivalent to an overcast northern sky.
        /// </param>
        public Bitmap ToImage(double clamp = 60000) 
        {
            var file = this.InternalSDFFile;
            uint index = 0; // PLANE 0 (the 2d illuminance grid)
            var name = file.Planes[index]["FOREGROUND_RGB_F"];

            var resolutions = file.GetPlaneResolution(index);
            SDFPlaneDataFloat3 data = (SDFPlaneDataFloat3)SDFPlaneData.Make(file, name);
            uint xres = resolutions[0];
            uint yres = resolutions[1];

            // The clamp is the divisor in the scaling below; rejecting values under 0.001 avoids
            // division by zero and the negative or overflowing channel values that Color.FromArgb
            // would refuse.
            if (clamp < 0.001)
            {
                throw new Exception("Your clamp value was very small or negative!  The default is 60000.");
            }

            if (0 == resolutions[0] || 0 == resolutions[1])
            {
                throw new Exception("The Daylighting Grid was unexpectedly empty!");
            }

            // Bitmap takes int dimensions, so the uint resolutions are cast. SetPixel is called
            // once per cell, which is slow on large grids but keeps the row and column mapping
            // direct.
            var bitmap = new Bitmap((int)xres, (int)yres);
            for (int y = 0; y < yres; y++)
            {
                for (int x = 0; x < xres; x++)
                {
                    // The three-argument FromArgb overload makes every pixel fully opaque,
                    // matching the alpha of 255 used in Colors.
                    var c = System.Drawing.Color.FromArgb(
                        Math.Min(255, (int)(255.0 * (data.Data[y, x, 0] / clamp))),
                        Math.Min(255, (int)(255.0 * (data.Data[y, x, 1] / clamp))),
                        Math.Min(255, (int)(255.0 * (data.Data[y, x, 2] / clamp))));
                    bitmap.SetPixel(x, y, c);
                }
            }

            return bitmap;
        }

        public override string ToString()
        {
            return string.Format("DaylightingData (XResolution = {0}, YResolution = {1})", XResolution, YResolution);
        }
    }
}
