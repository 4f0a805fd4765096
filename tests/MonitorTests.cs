using System;
using System.Linq;
using System.Windows.Threading;
using Analyze.Render;
using RevitRaaS;
using Xunit;
using File = System.IO.File;

namespace Tests
{
    public class MonitorTests
    {
        private static RenderHeader Header(RaaSClient client, params string[] views)
        {
            var header = client.MakeEmptyRenderHeader("Tests", "1", false);
            header.Scenes[0].Renderings = views.Select(v => CloudRenderingJob.ByViewNameWidthHeight(v, 160, 150,
                RenderType.ByName("photo"), RenderQuality.ByName("best")).InternalRendering).ToList();
            return header;
        }

        /// <summary>
        /// Runs this thread's dispatcher, where the monitor's timer ticks, until done or the time runs out.
        /// </summary>
        private static void Pump(Func<bool> done, double seconds)
        {
            var frame = new DispatcherFrame();
            var deadline = System.DateTime.Now.AddSeconds(seconds);
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            // The frame ends on the first tick after done() returns true or the deadline passes,
            // so the condition is checked every 100 ms.
            timer.Tick += (sender, e) => frame.Continue = !done() && System.DateTime.Now < deadline;
            timer.Start();
            // Blocks here while running dispatcher work, including the timers of monitors made on
            // this thread.
            Dispatcher.PushFrame(frame);
            timer.Stop();
        }

        /// <summary>
        /// One test of both submission paths; each monitor's timer ticks on the thread that made it.
        /// </summary>
        [Fact]
        public void MonitoredSubmissionsEndInTheMonitor()
        {
            Host.Reset();
            var client = new RaaSClient(Host.Application);
            var spd = ExportedRenderData.Export("A").OutputFileName;
            // With the quota at 0 the submission is refused, yet the job still lands in this
            // monitor in Error.
            var unpaid = new JobMonitor.JobMonitor();

            var refused = client.UploadAndSubmitRender(spd, Header(client, "A"), false, unpaid);

            Assert.Equal(refused, unpaid.Jobs);
            Assert.Equal(RaasJob.CompletionState.Error, refused.Single().CurrentCompletionState);
            Assert.Equal("Quota unavailable!  You need more credits.", refused.Single().Message);
            refused.Single().RemoveCommand.Execute();
            Assert.Empty(unpaid.Jobs);

            // Two credits cover two renderings at the price of 1 that Reset sets.
            Host.Cloud.Quota = 2;
            var monitor = new JobMonitor.JobMonitor();
            // Wait covers only submission: ids are set, but images arrive later through the
            // monitor's timer.
            client.UploadAndSubmitRenderAsync(spd, Header(client, "A", "A"), false, monitor).Wait();
            var jobs = monitor.Jobs.Cast<RaasJob>().ToList();
            Assert.Equal(2, jobs.Count);
            Assert.All(jobs, j => Assert.NotNull(j.Id));

            // Image paths are filled in only when the timer downloads the results, so the
            // dispatcher must be pumped.
            Pump(() => jobs.All(j => j.FullImagePath != null), 20);

            Assert.All(jobs, j => Assert.Equal(RaasJob.CompletionState.Finished, j.CurrentCompletionState));
            Assert.All(jobs, j => Assert.True(File.Exists(j.FullImagePath)));
            jobs.ForEach(j => j.RemoveCommand.Execute());
            Assert.Empty(monitor.Jobs);
        }

        [Fact]
        public void JobShowsItsDataAsJson()
        {
            Host.Reset();
            var client = new RaaSClient(Host.Application);
            var header = Header(client, "B");
            header.Scenes[0].SceneInfo.FileUri = "http://storage/scene.spd";
            var job = new RaasJob("B", "1", RaasJob.JobType.Rendering, header, null);

            job.ToggleShowingDataCommand.Execute();

            Assert.True(job.ShowingData);
            // HeaderJson is indented, with each key on its own line after two spaces. Carriage
            // returns are stripped so the check holds with either line ending.
            Assert.Contains("\n  \"ConsumerServiceKey\": \"Tests\"", job.HeaderJson.Replace("\r", ""));
            Assert.Contains("\"RenderCameraName\":\"B\"", job.RenderingJson);
            // Scene info JSON is compact and escapes each slash as \/.
            Assert.Contains("\"FileUri\":\"http:\\/\\/storage\\/scene.spd\"", job.SceneInfoJson);
        }
    }
}
