using System;
using System.Globalization;
using System.Threading;
using Analyze.Daylighting;
using Analyze.Render;
using Xunit;
using Point = Autodesk.DesignScript.Geometry.Point;
using SkyModel = Analyze.Render.SkyModel;

namespace Tests
{
    public class JobDefinitionTests
    {
        [Fact]
        public void RenderJobCarriesViewSizeTypeAndQuality()
        {
            var job = CloudRenderingJob.ByViewNameWidthHeight("A", 300, 150, RenderType.ByName("SolarStudyPreview"),
                RenderQuality.ByName("draft"));

            var info = job.InternalRendering.ImageInfo;
            Assert.Equal("A", info.Render.RenderCameraName);
            // The type name is sent under a different string: SolarStudyPreview becomes
            // ss_preview.
            Assert.Equal("ss_preview", info.Render.RenderingType);
            Assert.Equal("draft", info.Render.RenderQuality);
            Assert.Equal(300, info.ImageParams.RenderResolutionX);
            Assert.Equal(150, info.ImageParams.RenderResolutionY);
            // A plain rendering has no energy block; daylighting jobs fill it, as DaylightEnergy
            // shows.
            Assert.Null(info.Energy);
        }

        /// <summary>
        /// A size of 150 is accepted on each axis and 149 is refused. The empty view name is tried
        /// with valid sizes, so the name check is the only one that can fail.
        /// </summary>
        [Theory]
        [InlineData("A", 149, 150, "The width must be greater than 150")]
        [InlineData("A", 150, 149, "The height must be greater than 150")]
        [InlineData("", 150, 150, "The viewname is empty.")]
        public void RenderJobRefusesSmallSizesAndEmptyViewName(string view, int width, int height, string message)
        {
            var error = Assert.Throws<Exception>(() => CloudRenderingJob.ByViewNameWidthHeight(view, width, height,
                RenderType.ByName("photo"), RenderQuality.ByName("best")));
            Assert.Equal(message, error.Message);
        }

        private static RevitRaaS.Energy DaylightEnergy(SkyModel sky, Analyze.Render.DateTime date)
        {
            var environment = RenderingEnvironment.BySkyModelLocationDate(sky, 1.5, -2, date);
            var job = CloudDaylightingJob.ByViewNameDivisionsGridBoundary("B", 150, 160, Point.ByCoordinates(0, 0, 1),
                Point.ByCoordinates(10.5, 0, 1), Point.ByCoordinates(0, 20, 1), environment);
            Assert.Equal("energy", job.InternalRendering.ImageInfo.Render.RenderingType);
            Assert.Equal(160, job.InternalRendering.ImageInfo.ImageParams.RenderResolutionY);
            return job.InternalRendering.ImageInfo.Energy;
        }

        [Fact]
        public void DaylightJobCarriesEnvironmentAndSensorInAnyCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture writes 10.5 as 10,5, so building the job under de-DE shows that
            // sensor and location strings still use a dot. The culture is restored before the
            // asserts so later tests are unaffected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            var energy = DaylightEnergy(SkyModel.ByTypeConstants(SkyModelType.ByName("CIE"), 100, 200, 300),
                Analyze.Render.DateTime.ByDateInformation(14, 31, 2014, 20, 75, -3, 8));
            Thread.CurrentThread.CurrentCulture = culture;

            Assert.Equal("0 0 1", energy.Sensor.BottomLeft);
            Assert.Equal("10.5 0 1", energy.Sensor.BottomRight);
            Assert.Equal("0 20 1", energy.Sensor.TopLeft);
            var sky = energy.Environments[0].SkyModel;
            // The constants come back as doubles, in DHI, DNI, GHI order, matching the 100, 200,
            // 300 passed in.
            Assert.Equal(new object[] { "CIE", 100.0, 200.0, 300.0 }, new object[] { sky.Type, sky.DHI, sky.DNI, sky.GHI });
            Assert.Equal("1.5 -2", energy.Environments[0].Location);
            // Out-of-range date parts are brought into range: these arguments give the last minute
            // of the year.
            Assert.Equal("2014-12-31 23:59:00", energy.Environments[0].Time);
        }

        [Fact]
        public void SkyModelIsPerezWhenNoTypeIsGiven()
        {
            var energy = DaylightEnergy(SkyModel.ByTypeConstants(), Analyze.Render.DateTime.ByDateInformation());

            Assert.Equal("Perez", energy.Environments[0].SkyModel.Type);
            Assert.Equal("2014-01-01 12:00:00", energy.Environments[0].Time);
        }

        [Fact]
        public void IlluminanceConvertsToLuminanceAndFootCandles()
        {
            var illuminance = Illuminance.ByRGB(100, 200, 300);

            // The weights sum to one: 21.26 + 143.04 + 21.66 = 185.96 for this colour.
            Assert.Equal(0.2126 * 100 + 0.7152 * 200 + 0.0722 * 300, illuminance.ToSRGB(), 9);
            // One foot-candle is about 10.764 lux, so 1000 lux is about 92.903 foot-candles.
            Assert.Equal(92.9030436, Illuminance.ToFootCandles(1000), 6);
            Assert.Equal("Illuminance(R = 100, G = 200, B = 300) lux", illuminance.ToString());
        }
    }
}
