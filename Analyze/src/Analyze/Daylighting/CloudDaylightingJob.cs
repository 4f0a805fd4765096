// ReSharper disable once CheckNamespace
namespace Analyze.Daylighting
{
    using System.Collections.Generic;
    using System.Globalization;

    using Analyze.Render;

    using Autodesk.DesignScript.Geometry;

    using RevitRaaS;

    /// <summary>
    /// A daylighting job is a cloud render of type "energy" with an added energy block describing a
    /// sensor grid, so it goes to submission through the same abstract base as plain render jobs.
    /// </summary>
    public class CloudDaylightingJob : AbstractCloudRenderingJob
    {
        /// <summary>
        /// Only builds the request; nothing is sent until the job is passed to CloudRendering.Run.
        /// The x and y divisions become the render resolution, so the grid has one sample per image
        /// pixel across and up.
        /// </summary>
        public static CloudDaylightingJob ByViewNameDivisionsGridBoundary(string viewName, int xDivisions, int yDivisions, Point bottomLeft, Point bottomRight, Point topLeft, Analyze.Render.RenderingEnvironment environment)
        {
            var width = xDivisions;
            var height = yDivisions;
            // The environment is unwrapped before any argument checks, so a null environment
            // throws here first.
            var env = environment.InternalEnvironment;
            // Values below 150 are rejected while 150 itself passes; height follows the same
            // bound.
            if (width < 150)
            {
                throw new System.Exception("The width must be greater than 150");
            }

            if (height < 150)
            {
                throw new System.Exception("The height must be greater than 150");
            }

            if (string.IsNullOrEmpty(viewName))
            {
                throw new System.Exception("The viewname is empty.");
            }

            // The sensor is given as three corner points, each sent as an "X Y Z" string. Type and
            // quality are fixed to "energy" and "best". The storage folder and result file name
            // start empty; BuildRenderHeader later sets the folder from the uploaded file's
            // location.
            var rendering = new RevitRaaS.Rendering()
            {
                ImageInfo = new ImageInfo()
                                {
                                    Actions = new List<string>() { "Render", "ToneMap" },
                                    ImageParams =
                                        new ImageParams()
                                            {
                                                RenderResolutionX = width, 
                                                RenderResolutionY = height, 
                                                ResultFileName = ""
                                            },
                                    Render =
                                        new Render()
                                            {
                                                RenderingType = "energy", 
                                                RenderCameraName = viewName, 
                                                ExposureType = "Advanced", 
                                                RenderQuality = "best"
                                            },
                                    Energy =
                                        new Energy()
                                            {
                                                Environments = new List<Environment>() { env }, 
                                                Sensor =
                                                    new Sensor()
                                                    {
                                                        BottomLeft = XYZToString(bottomLeft), 
                                                        BottomRight = XYZToString(bottomRight), 
                                                        TopLeft = XYZToString(topLeft)
                                                    }
                                            }, 
                                    ToneMap = new ToneMap(), 
                                    Storage =
                                        new Storage()
                                            {
                                                StorageFolderUrl = "", 
                                                Type = "Nitrogen"
                                            }
                                }
            };

            return new CloudDaylightingJob(rendering);
        }

        /// <summary>
        /// Internal, so code outside the assembly has to go through the validating factory.
        /// </summary>
        internal CloudDaylightingJob(RevitRaaS.Rendering rendering)
        {
            this.InternalRendering = rendering;
        }

        /// <summary>
        /// Writes "X Y Z" in the invariant culture, so 1.5 stays "1.5" in every locale.
        /// </summary>
        private static string XYZToString(Point xyz)
        {
            return xyz.X.ToString(CultureInfo.InvariantCulture) + " " + xyz.Y.ToString(CultureInfo.InvariantCulture) + " " + xyz.Z.ToString(CultureInfo.InvariantCulture);
        }
    }
}
