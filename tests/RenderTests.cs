using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Analyze.Daylighting;
using Analyze.Render;
using RevitRaaS;
using Xunit;
using File = System.IO.File;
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

        private static RenderHeader Header(RaaSClient client, params AbstractCloudRenderingJob[] jobs)
        {
            var header = client.MakeEmptyRenderHeader("Tests", "1", true);
            header.Scenes[0].Renderings = jobs.Select(j => j.InternalRendering).ToList();
            return header;
        }

        private static AbstractCloudRenderingJob Render(string view)
        {
            return CloudRenderingJob.ByViewNameWidthHeight(view, 200, 150, RenderType.ByName("photo"), RenderQuality.ByName("best"));
        }

        [Fact]
        public void RunReturnsOneDownloadedFilePerJobWhenThePriceIsZero()
        {
            Host.Reset();
            // A price of 0 lets Run go ahead even though Reset left the quota at 0.
            Host.Cloud.PricePerRendering = 0;
            var uploaded = Uploaded();

            // Paths come back in job order: index 0 is the image and index 1 is the daylighting
            // result.
            var paths = CloudRendering.Run(uploaded, new[] { Render("A"), Daylight("A") }, false).ToList();

            Assert.Equal(2, paths.Count);
            using (var image = new Bitmap(paths[0]))
            {
                Assert.Equal(new Size(200, 150), image.Size);
            }
            // The daylighting result holds its grid divisions, 150 by 160, not an image size.
            Assert.Equal(new uint[] { 150, 160 }, DaylightingResults.Parse(paths[1]).Resolution);
            Assert.Contains(Host.Model.Logger.Lines, line => line.Contains("Downloading..."));
        }

        [Fact]
        public void RunThrowsTheMessageOfAJobWhoseViewIsNotInTheScene()
        {
            Host.Reset();
            Host.Cloud.PricePerRendering = 0;

            // The scene was exported from view A only, so the job on B fails, and Run throws that
            // job's message.
            var error = Assert.Throws<Exception>(() => CloudRendering.Run(Uploaded(), new[] { Render("A"), Render("B") }, false));

            Assert.Equal("The view \"B\" is not in the scene file.", error.Message);
        }

        [Fact]
        public void RunRefusesToSubmitWithoutCredits()
        {
            Host.Reset();
            var notices = Host.Cloud.EmailNotices.Count;

            // Reset leaves a price of 1 against a quota of 0, so the run is refused before
            // submission.
            var error = Assert.Throws<Exception>(() => CloudRendering.Run(Uploaded(), new[] { Render("A") }, true));

            Assert.StartsWith("You do not have enough cloud credits to submit the rendering!", error.Message);
            Assert.Contains("require 1 out of 0 cloud credits", error.Message);
            // No email notice is sent for a refused run.
            Assert.Equal(notices, Host.Cloud.EmailNotices.Count);
        }

        [Fact]
        public void UploadSubmitAndAwaitRenderFinishesPaidJobs()
        {
            Host.Reset();
            Host.Cloud.Quota = 5;
            var client = new RaaSClient(Host.Application);
            var exported = ExportedRenderData.Export("A");
            var status = new List<string>();
            RenderPrice price = null;

            // The price callback receives the price for all jobs. Two jobs at 1 credit each give 2
            // and take the quota from 5 to 3.
            var jobs = client.UploadSubmitAndAwaitRender(exported.OutputFileName, Header(client, Render("A"), Daylight("A")), true, 20,
                (h, p) => price = p, status.Add);

            Assert.All(jobs, j => Assert.Equal(RaasJob.CompletionState.Finished, j.CurrentCompletionState));
            Assert.All(jobs, j => Assert.True(File.Exists(j.FullImagePath)));
            Assert.Equal(new[] { RaasJob.JobType.Rendering, RaasJob.JobType.Daylighting }, jobs.Select(j => j.CurrentJobType).ToArray());
            Assert.Equal(2, price.price);
            Assert.Equal(3, Host.Cloud.Quota);
            Assert.Contains(status, s => s.Contains("Rendering..."));
            Assert.Contains(status, s => s.Contains("Downloading..."));
            Assert.Equal("user True", Host.Cloud.EmailNotices.Last());
        }

        [Fact]
        public void UploadSubmitAndAwaitRenderMarksFailedJobsInError()
        {
            Host.Reset();
            var client = new RaaSClient(Host.Application);
            var spd = ExportedRenderData.Export("A").OutputFileName;
            // Each failure is reported on the returned job rather than thrown.
            Func<string, RaasJob> submit = path => client.UploadSubmitAndAwaitRender(path, Header(client, Render("A")), false, 5).Single();

            var unpaid = submit(spd);
            Assert.Equal(RaasJob.CompletionState.Error, unpaid.CurrentCompletionState);
            Assert.Equal("Quota unavailable!  You need more credits.", unpaid.Message);
            // A path with no file fails at upload.
            Assert.StartsWith("Upload failure: ", submit(spd + ".missing").Message);
            // Sign-out comes last because Reset is not called again inside this test.
            Autodesk.Revit.AdWebServicesBase.GetInstance().LoggedIn = false;
            Assert.Equal("Authentication failure: You are not signed in.", submit(spd).Message);
        }

        [Fact]
        public void AwaitSubmittedJobsCancelsWhenAsked()
        {
            Host.Reset();
            Host.Cloud.Quota = -1;
            var client = new RaaSClient(Host.Application);
            var header = Header(client, Render("A"));
            header.Scenes[0].SceneInfo.FileUri = client.UploadSpd(ExportedRenderData.Export("A").OutputFileName);
            var jobs = client.SubmitRender(header.Scenes[0].SceneInfo.FileUri, header, false);

            // The cancel callback returns true at once, so waiting stops and the job is marked
            // Cancelled.
            var error = Assert.Throws<Exception>(() => client.AwaitSubmittedJobs(jobs, 20, () => true));

            Assert.Equal("Rendering cancelled!", error.Message);
            Assert.Equal(RaasJob.CompletionState.Cancelled, jobs.Single().CurrentCompletionState);
            // A cancelled job stays cancelled. Setting it back to Scheduled and polling again does
            // not revive it.
            jobs.Single().CurrentCompletionState = RaasJob.CompletionState.Scheduled;
            jobs.Single().UpdateStatus(true, null, null);
            Assert.Equal(RaasJob.CompletionState.Cancelled, jobs.Single().CurrentCompletionState);
        }

        [Fact]
        public void PollingAnUnknownJobMarksItInError()
        {
            Host.Reset();
            // A Scheduled job whose id the service does not know is marked Error on the next poll.
            var job = new RaasJob("A", "no-such-job", RaasJob.JobType.Rendering, null, null)
            {
                CurrentCompletionState = RaasJob.CompletionState.Scheduled
            };

            job.UpdateStatus(true, null, null);

            Assert.Equal(RaasJob.CompletionState.Error, job.CurrentCompletionState);
        }
    }
}
