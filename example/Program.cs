// The example plays the host: the CAD host with a saved project of two 3D views, the visual-programming
// host's model, and the cloud stand-in in-process; then it runs a graph of the node library as a user
// wires it, printing each node's result or error. Given a daylight grid file, it prints that file's results.
using System;
using System.IO;
using System.Linq;
using Analyze.Daylighting;
using Analyze.Render;
using Autodesk.DesignScript.Geometry;
using Autodesk.RaaS.Service.Mini;
using Autodesk.Revit.UI;
using Dynamo.Models;
using RevitServices.Persistence;
using DB = Autodesk.Revit.DB;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Runs one node and prints "name: value", using show when given and ToString otherwise.
        /// Any exception is printed as "name: error: message" and default(T) is returned, null for
        /// the job and data types. Later nodes then receive null instead of the run stopping. A
        /// null result with no show also throws at ToString, and is caught and reported as an
        /// error.
        /// </summary>
        private static T Node<T>(string name, Func<T> node, Func<T, string> show = null)
        {
            try
            {
                var result = node();
                Console.WriteLine("{0}: {1}", name, show != null ? show(result) : result.ToString());
                return result;
            }
            catch (Exception exception)
            {
                Console.WriteLine("{0}: error: {1}", name, exception.Message);
                return default(T);
            }
        }

        /// <summary>
        /// The result reads like "CloudRenderingJob(view = Level 1 3D, 800 x 600, type = …)", taken
        /// from the image info the job will submit.
        /// </summary>
        private static string Show(AbstractCloudRenderingJob job)
        {
            var info = job.InternalRendering.ImageInfo;
            return string.Format("{0}(view = {1}, {2} x {3}, type = {4})", job.GetType().Name, info.Render.RenderCameraName,
                info.ImageParams.RenderResolutionX, info.ImageParams.RenderResolutionY, info.Render.RenderingType);
        }

        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                var results = Node("DaylightingResults.Parse", () => DaylightingResults.Parse(args[0]));
                if (results != null)
                {
                    // Joins the elements of Resolution with " x "; for example, 150 and 150 print
                    // as "150 x 150".
                    Console.WriteLine("Resolution: {0}", string.Join(" x ", results.Resolution));
                    foreach (var value in results.IlluminanceValues().Take(3))
                    {
                        // Each of the first three values is converted to sRGB and then to
                        // foot-candles, printed with one decimal.
                        Console.WriteLine("{0} = {1:F1} fc", value, Illuminance.ToFootCandles(value.ToSRGB()));
                    }
                }
                // Parsing a file ends the run here, so no cloud is started.
                return;
            }

            // Disposing the service at the end of the block closes its listener.
            using (var cloud = new CloudService())
            {
                // The service listens on a free port chosen at startup, so the configured location
                // must be pointed at it before any node makes a call.
                Config.StorageLocation = cloud.Location;
                // The project is written to disk so the document has a real path, which the upload
                // step can read.
                var project = Path.Combine(Path.GetTempPath(), "Example.rvt");
                File.WriteAllText(project, "project");
                // The ids 1 and 2 and these names are what the jobs below select by: "Level 1 3D"
                // for the render and "Roof 3D" for daylighting.
                var views = new[] { new DB.View3D(1, "Level 1 3D"), new DB.View3D(2, "Roof 3D") };
                DocumentManager.Instance.CurrentUIApplication = new UIApplication
                {
                    ActiveUIDocument = new UIDocument(new DB.Document(project, views))
                };
                // The model and its running flag are set for the whole graph run and reset at the
                // end.
                var model = new DynamoModel();
                CloudRendering.CurrentDynamoModel = model;
                model.Runner.Running = true;

                // Exports both views; a failure here passes null on to the upload node.
                var exported = Node("ExportedRenderData.Export",
                    () => ExportedRenderData.Export(views.Select(v => new Revit.Elements.Views.View3D(v))));
                var uploaded = Node("UploadedRenderData.Upload", () => UploadedRenderData.Upload(exported));
                // Both jobs are cast to the common base so Show can format them and they fit in
                // one array for Run.
                var render = Node("CloudRenderingJob.ByViewNameWidthHeight", () => (AbstractCloudRenderingJob)CloudRenderingJob
                    .ByViewNameWidthHeight("Level 1 3D", 800, 600, RenderType.ByName("photo"), RenderQuality.ByName("best")), Show);
                var environment = Node("RenderingEnvironment.BySkyModelLocationDate", () => RenderingEnvironment
                    .BySkyModelLocationDate(SkyModel.ByTypeConstants(), 37.6, -122.3, Analyze.Render.DateTime.ByDateInformation(6, 21)));
                // The three points at z = 3 span a 20 by 20 square from the origin corner, with
                // 150 and 150 as the other two arguments.
                var daylight = Node("CloudDaylightingJob.ByViewNameDivisionsGridBoundary", () => (AbstractCloudRenderingJob)CloudDaylightingJob
                    .ByViewNameDivisionsGridBoundary("Roof 3D", 150, 150, Point.ByCoordinates(0, 0, 3), Point.ByCoordinates(20, 0, 3),
                        Point.ByCoordinates(0, 20, 3), environment), Show);
                // Runs both jobs on the uploaded data and prints the returned paths joined by ",
                // ". A null result makes string.Join throw, which Node reports as an error.
                Node("CloudRendering.Run", () => CloudRendering.Run(uploaded, new[] { render, daylight }, false),
                    paths => string.Join(", ", paths));
                // Reset inside the using block, so it runs before the cloud service is disposed.
                model.Runner.Running = false;
            }
        }
    }
}
