using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Analyze.Daylighting;
using Analyze.Render;
using RevitRaaS;
using Xunit;
using Point = Autodesk.DesignScript.Geometry.Point;
using SkyModel = Analyze.Render.SkyModel;

namespace Tests
{
    public class RenderTests
    {
        private static UploadedRenderData Uploaded()
        {
            return UploadedRenderData.Upload(ExportedRenderData.Export("A"));
        }

        private static AbstractCloudRenderingJob Daylight(string view)
        {
            var environment = RenderingEnvironment.BySkyModelLocationDate(SkyModel.ByTypeConstants(), 37.6, -122.3,
                Analyze.Render.DateTime.ByDateInformation(6, 21));
            return CloudDaylightingJob.ByViewNameDivisionsGridBoundary(view, 150, 160, Point.ByCoordinates(0, 0, 1),
                Point.ByCoordinates(15, 0, 1), Point.ByCoordinates(0, 16, 1), environment);
        }

        [Fact]
        public void RunReturnsOneDownloadedFilePerJobWhenThePriceIsZero()
        {
            Host.Reset();
            Host.Cloud.PricePerRendering = 0;
            var uploaded = Uploaded();
            var render = CloudRenderingJob.ByViewNameWidthHeight("A", 200, 150, RenderType.ByName("photo"), RenderQuality.ByName("best"));

            var paths = CloudRendering.Run(uploaded, new[] { render, Daylight("A") }, false).ToList();

            Assert.Equal(2, paths.Count);
            using (var image = new Bitmap(paths[0]))
            {
                Assert.Equal(new Size(200, 150), image.Size);
            }
            Assert.Equal(new uint[] { 150, 160 }, DaylightingResults.Parse(paths[1]).Resolution);
        }
    }
}
