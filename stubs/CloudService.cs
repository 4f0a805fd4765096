// Stand-in for the cloud rendering service and its settings, written from the callers in this repository.
// Config: where the service is (environment variable RAAS_SERVICE_LOCATION, else a loopback default).
// CloudService: a small HTTP server on loopback that is the storage (the XML storage API), the rendering
// service (price, submit, status, cancel, email notice; JSON), a plain renderer (a placeholder image of
// the requested size and format; a daylight grid over the sensor rectangle for energy jobs) and the
// credits account. Billing answers unpaid: each rendering costs one credit and the quota is 0; only a
// test's own call sets Quota or PricePerRendering. Not the real service.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.RaaS.Service.Mini
{
    public static class Config
    {
        public static string StorageLocation { get; set; } =
            System.Environment.GetEnvironmentVariable("RAAS_SERVICE_LOCATION") ?? "http://127.0.0.1:8750";

        public static bool DeployForProduction { get; set; }
    }

    public class CloudService : IDisposable
    {
        private static readonly XNamespace Ns = "http://ns.autodesk.com/storage/v1";
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private class StoredItem
        {
            public string Id, Name, Parent;
            public byte[] Bytes;
        }

        private class Job
        {
            public string Id, Status = "Queued", Error, Scene;
            public int Queries;
            public JObject ImageInfo;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, StoredItem> folders = new Dictionary<string, StoredItem>();
        private readonly Dictionary<string, StoredItem> files = new Dictionary<string, StoredItem>();
        private readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
        private readonly Dictionary<string, byte[]> outputs = new Dictionary<string, byte[]>();
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
        private int nextId;

        public string Location { get; private set; }

        /// <summary>Credits left; a negative quota is unlimited.</summary>
        public double Quota { get; set; }

        public double PricePerRendering { get; set; } = 1;

        /// <summary>Each email notice asked for: user id and whether to notify.</summary>
        public List<string> EmailNotices { get; } = new List<string>();

        /// <summary>
        /// Starts the service on a free loopback port.
        /// </summary>
        public CloudService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Location = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Location + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var response = context.Response;
                try
                {
                    byte[] body;
                    using (var memory = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(memory);
                        body = memory.ToArray();
                    }
                    string contentType;
                    byte[] reply = Handle(context.Request, body, response, out contentType);
                    response.ContentType = contentType;
                    response.ContentLength64 = reply.Length;
                    response.OutputStream.Write(reply, 0, reply.Length);
                }
                catch (Exception exception)
                {
                    response.StatusCode = exception is KeyNotFoundException ? 404 : exception is UnauthorizedAccessException
                        ? 401 : exception is InvalidOperationException ? 402 : 400;
                    var message = Encoding.UTF8.GetBytes(exception.Message);
                    response.ContentLength64 = message.Length;
                    response.OutputStream.Write(message, 0, message.Length);
                }
                response.Close();
            }
        }

        private byte[] Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response, out string contentType)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var parts = path.Split('/');
            contentType = "application/json";
            if (request.HttpMethod == "GET" && path.StartsWith("/storage/files/") && parts.Length == 12)
            {
                contentType = "application/octet-stream";
                return files[parts[11]].Bytes;
            }
            if (request.HttpMethod == "GET" && path.StartsWith("/output/"))
            {
                contentType = "application/octet-stream";
                return outputs[path];
            }
            if (string.IsNullOrEmpty(request.QueryString["oauth_token"]))
            {
                throw new UnauthorizedAccessException("The request is not signed.");
            }
            if (path.StartsWith("/storage/") && parts.Length == 10)
            {
                contentType = "application/xml";
                string folder = parts[9];
                if (parts[2] == "folders" && request.HttpMethod == "GET")
                {
                    return StorageReply(folders.Values.Where(f => f.Parent == folder), files.Values.Where(f => f.Parent == folder));
                }
                if (parts[2] == "folders")
                {
                    var created = Store(folders, request.Headers["x-ads-name"], folder, null);
                    return StorageReply(new[] { created }, new StoredItem[0]);
                }
                var text = Latin1.GetString(body);
                string boundary = "--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
                int start = text.IndexOf("\r\n\r\n", text.IndexOf(boundary, StringComparison.Ordinal), StringComparison.Ordinal) + 4;
                int end = text.LastIndexOf("\r\n" + boundary + "--", StringComparison.Ordinal);
                var name = Regex.Match(text, "filename=\"([^\"]*)\"").Groups[1].Value;
                var file = Store(files, name, folder, body.Skip(start).Take(end - start).ToArray());
                response.Headers.Add("x-ads-id", folder);
                return StorageReply(new StoredItem[0], new[] { file });
            }
            var header = body.Length > 0 ? JObject.Parse(Encoding.UTF8.GetString(body)) : null;
            if (path == "/rendering/price")
            {
                return Json(new JObject { ["price"] = Price(header), ["priceunit"] = "credits", ["quota"] = Quota });
            }
            if (path == "/rendering/jobs")
            {
                return Json(Submit(header));
            }
            if (path == "/rendering/email")
            {
                EmailNotices.Add(header["UserId"] + " " + header["Notify"]);
                return Json(new JObject());
            }
            var job = jobs[parts.Length > 3 ? parts[3] : ""];
            if (path.EndsWith("/cancel"))
            {
                job.Status = "Canceled";
            }
            else if (job.Status == "Queued" || job.Status == "Rendering")
            {
                job.Status = ++job.Queries < 3 ? "Rendering" : Finish(job);
            }
            job.ImageInfo["JobInfo"] = new JObject
            {
                ["JobID"] = job.Id, ["JobStatus"] = job.Status, ["JobErrorStr"] = job.Error,
                ["Progress"] = job.Status == "Finished" ? 1.0 : job.Queries / 3.0
            };
            return Json(new JObject { ["renderings"] = new JArray(job.ImageInfo) });
        }

        private StoredItem Store(Dictionary<string, StoredItem> items, string name, string parent, byte[] bytes)
        {
            var item = new StoredItem { Id = tag + "-" + ++nextId, Name = name, Parent = parent, Bytes = bytes };
            items[item.Id] = item;
            return item;
        }

        private static byte[] StorageReply(IEnumerable<StoredItem> folderItems, IEnumerable<StoredItem> fileItems)
        {
            Func<string, IEnumerable<StoredItem>, XElement> list = (kind, items) => new XElement(Ns + (kind + "s"),
                items.Select(i => new XElement(Ns + kind, new XElement(Ns + "name", i.Name), new XElement(Ns + "id", i.Id))));
            var xml = new XElement(Ns + "Response", list("File", fileItems), list("Folder", folderItems));
            return Encoding.UTF8.GetBytes(xml.ToString());
        }

        private static byte[] Json(JToken token)
        {
            return Encoding.UTF8.GetBytes(token.ToString());
        }

        private static JArray Renderings(JObject header)
        {
            return (JArray)header["Scenes"][0]["Renderings"];
        }

        private double Price(JObject header)
        {
            return Renderings(header).Count * PricePerRendering;
        }

        private JArray Submit(JObject header)
        {
            double price = Price(header);
            if (Quota >= 0 && price > Quota)
            {
                throw new InvalidOperationException("Quota unavailable: the rendering needs " + price + " credits.");
            }
            var fileUri = (string)header["Scenes"][0]["SceneInfo"]["FileUri"] ?? "";
            StoredItem scene;
            if (!files.TryGetValue(fileUri.Substring(fileUri.LastIndexOf('/') + 1), out scene) || !fileUri.StartsWith(Location))
            {
                throw new ArgumentException("The scene file is not in storage: " + fileUri);
            }
            // A rendering's storage folder must be a storage URL; an empty one means the service's default.
            var folder = Renderings(header).Select(r => (string)r["ImageInfo"]["Storage"]["StorageFolderUrl"])
                .FirstOrDefault(f => !string.IsNullOrEmpty(f) && !f.StartsWith(Location + "/storage/"));
            if (folder != null)
            {
                throw new ArgumentException("The output folder is not in storage: " + folder);
            }
            if (Quota >= 0)
            {
                Quota -= price;
            }
            var reply = new JArray();
            foreach (var rendering in Renderings(header))
            {
                var job = new Job { Id = tag + "-" + ++nextId, ImageInfo = (JObject)rendering["ImageInfo"].DeepClone(),
                    Scene = Encoding.UTF8.GetString(scene.Bytes) };
                jobs[job.Id] = job;
                reply.Add(new JObject { ["id"] = job.Id, ["name"] = (string)job.ImageInfo["Render"]["RenderCameraName"] });
            }
            return reply;
        }

        /// <summary>
        /// Renders the job's output and answers its final status.
        /// </summary>
        private string Finish(Job job)
        {
            var info = job.ImageInfo;
            var camera = (string)info["Render"]["RenderCameraName"];
            if (!job.Scene.Split('\n').Select(l => l.TrimEnd('\r')).Contains("view " + camera))
            {
                job.Error = "The view \"" + camera + "\" is not in the scene file.";
                return "Error";
            }
            int width = (int)info["ImageParams"]["RenderResolutionX"], height = (int)info["ImageParams"]["RenderResolutionY"];
            var format = (string)info["ImageParams"]["RenderImageFormat"] ?? "JPEG";
            var imageFormat = (ImageFormat)typeof(ImageFormat).GetProperties()
                .First(p => p.PropertyType == typeof(ImageFormat) && string.Equals(p.Name, format, StringComparison.OrdinalIgnoreCase))
                .GetValue(null);
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.LightGray);
                }
                bitmap.Save(stream, imageFormat);
                outputs["/output/" + job.Id + "/image"] = stream.ToArray();
            }
            if (!(info["Storage"] is JObject storage))
            {
                info["Storage"] = storage = new JObject();
            }
            storage["Output"] = new JObject
            {
                ["Image"] = Location + "/output/" + job.Id + "/image", ["Thumbnail"] = Location + "/output/" + job.Id + "/image"
            };
            if (info["Energy"] is JObject energy)
            {
                outputs["/output/" + job.Id + "/grid"] = DaylightGrid(energy, width, height);
                storage["Data"] = new JObject { ["ImageHDR"] = Location + "/output/" + job.Id + "/grid" };
            }
            return "Finished";
        }

        /// <summary>
        /// A grid of width x height samples over the sensor rectangle, lit by the first environment's sky:
        /// luminous efficacy times (diffuse + direct normal irradiance times the cosine of the sensor's tilt).
        /// </summary>
        private static byte[] DaylightGrid(JObject energy, int width, int height)
        {
            Func<string, float[]> corner = name => ((string)energy["Sensor"][name]).Split(' ')
                .Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            float[] bottomLeft = corner("BottomLeft"), right = corner("BottomRight"), up = corner("TopLeft");
            for (int c = 0; c < 3; c++)
            {
                right[c] -= bottomLeft[c];
                up[c] -= bottomLeft[c];
            }
            var normal = new[] { right[1] * up[2] - right[2] * up[1], right[2] * up[0] - right[0] * up[2], right[0] * up[1] - right[1] * up[0] };
            var length = (float)Math.Sqrt(normal.Sum(n => n * n));
            var sky = energy["Environments"][0]["SkyModel"];
            var lux = (float)(110.0 * ((double)sky["DHI"] + (double)sky["DNI"] * Math.Abs(normal[2] / length)));
            var illuminance = new float[height, width, 3];
            var normals = new float[height, width, 3];
            var positions = new float[height, width, 3];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < 3; c++)
                    {
                        illuminance[y, x, c] = lux;
                        normals[y, x, c] = normal[c] / length;
                        positions[y, x, c] = bottomLeft[c] + right[c] * (x + 0.5f) / width + up[c] * (y + 0.5f) / height;
                    }
            var file = new SDF.SDFFile();
            file.AddPlane((uint)width, (uint)height, new Dictionary<string, float[,,]>
            {
                ["FOREGROUND_RGB_F"] = illuminance, ["NORMAL_XYZ_F"] = normals, ["POSITION_XYZ_F"] = positions
            });
            var path = Path.GetTempFileName();
            file.Save(path);
            var bytes = File.ReadAllBytes(path);
            File.Delete(path);
            return bytes;
        }
    }
}
