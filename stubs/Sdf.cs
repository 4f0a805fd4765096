// Stand-in for the SDF daylight-grid file library, written from the callers in this repository: a reader
// (Importer, SDFFile, SDFPlaneData) and a writer in a plain text format of its own:
//   SDF 1
//   PLANE <x resolution> <y resolution>
//   DATA <channel role> <data name>
//   <y lines of x times three floats>        (one DATA block for each channel of the plane)
// Not the library's real format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SDF
{
    public class SDFFile
    {
        private readonly List<uint[]> resolutions = new List<uint[]>();
        internal readonly Dictionary<string, float[,,]> Data = new Dictionary<string, float[,,]>();

        /// <summary>
        /// For each plane, the name of its data by channel role, such as "FOREGROUND_RGB_F".
        /// </summary>
        public Dictionary<string, string>[] Planes { get; private set; } = new Dictionary<string, string>[0];

        public uint[] GetPlaneResolution(uint plane)
        {
            return resolutions[(int)plane];
        }

        /// <summary>
        /// Adds a plane whose channels hold float3 data indexed [row, column, channel].
        /// </summary>
        public void AddPlane(uint xResolution, uint yResolution, IDictionary<string, float[,,]> channels)
        {
            var names = new Dictionary<string, string>();
            foreach (var channel in channels)
            {
                string name = "plane" + Planes.Length + "_" + channel.Key;
                names[channel.Key] = name;
                Data[name] = channel.Value;
            }
            resolutions.Add(new[] { xResolution, yResolution });
            Planes = Planes.Concat(new[] { names }).ToArray();
        }

        public void Save(string path)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("SDF 1");
                for (int p = 0; p < Planes.Length; p++)
                {
                    writer.WriteLine("PLANE {0} {1}", resolutions[p][0], resolutions[p][1]);
                    foreach (var channel in Planes[p])
                    {
                        writer.WriteLine("DATA {0} {1}", channel.Key, channel.Value);
                        var values = Data[channel.Value];
                        for (int y = 0; y < values.GetLength(0); y++)
                        {
                            var row = new List<string>();
                            for (int x = 0; x < values.GetLength(1); x++)
                                for (int c = 0; c < 3; c++)
                                    row.Add(values[y, x, c].ToString("R", CultureInfo.InvariantCulture));
                            writer.WriteLine(string.Join(" ", row));
                        }
                    }
                }
            }
        }
    }

    public static class Importer
    {
        /// <summary>
        /// Throws FormatException for a file that is not in the format above.
        /// </summary>
        public static SDFFile Import(string path)
        {
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0] != "SDF 1")
            {
                throw new FormatException("Not an SDF file: " + path);
            }
            var file = new SDFFile();
            uint xres = 0, yres = 0;
            Dictionary<string, float[,,]> channels = null;
            int i = 1;
            while (i < lines.Length)
            {
                var words = lines[i++].Split(' ');
                if (words[0] == "PLANE" && words.Length == 3)
                {
                    if (channels != null) file.AddPlane(xres, yres, channels);
                    xres = uint.Parse(words[1]);
                    yres = uint.Parse(words[2]);
                    channels = new Dictionary<string, float[,,]>();
                }
                else if (words[0] == "DATA" && words.Length == 3 && channels != null)
                {
                    var values = new float[yres, xres, 3];
                    for (int y = 0; y < yres; y++)
                    {
                        var numbers = lines[i++].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (numbers.Length != xres * 3) throw new FormatException("Bad row in " + path);
                        for (int n = 0; n < numbers.Length; n++)
                            values[y, n / 3, n % 3] = float.Parse(numbers[n], CultureInfo.InvariantCulture);
                    }
                    channels[words[1]] = values;
                }
                else
                {
                    throw new FormatException("Bad line in " + path);
                }
            }
            if (channels != null) file.AddPlane(xres, yres, channels);
            return file;
        }
    }

    public class SDFPlaneData
    {
        public static SDFPlaneData Make(SDFFile file, string name)
        {
            return new SDFPlaneDataFloat3 { Data = file.Data[name] };
        }
    }

    public class SDFPlaneDataFloat3 : SDFPlaneData
    {
        public float[,,] Data { get; set; }
    }
}
