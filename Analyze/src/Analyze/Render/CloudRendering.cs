/*
 * Submits a batch of cloud render jobs for an already uploaded file and blocks until they finish.
 * Run checks the login, builds one header holding every job's rendering, prices it and asks for
 * confirmation, submits, then waits while logging progress. The static Dynamo model must be set
 * before use. Logging, cancellation, the login prompt and the cost dialog all go through it, and
 * both prompts run on its dispatcher.
 */
namespace Analyze.Render
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;

    using Autodesk.DesignScript.Runtime;

    using Dynamo.Models;

    using RevitRaaS;

    using RevitServices.Persistence;

    using Environment = RevitRaaS.Environment;

    [IsVisibleInDynamoLibrary(false)]
    public class CloudRendering
    {
        /// <summary>
        /// Set from outside; while it is null, every cancellation check reports the render as
        /// cancelled.
        /// </summary>
        public static DynamoModel CurrentDynamoModel { get; set; }
        /// <summary>
        /// Static, so a ticked "don't ask again" box holds for the rest of the process and later
        /// runs skip the cost dialog.
        /// </summary>
        private static bool DismissDialog;

        public static IEnumerable<string> Run(UploadedRenderData uploadedData, 
            IEnumerable<AbstractCloudRenderingJob> renderJobs, 
            bool emailMe)
        {
            var renderFile = uploadedData.RemoteFileName;
            ConfirmLogin(Core.Client);

            var header = BuildRenderHeader(Core.Client, renderFile, renderJobs, emailMe);

            //check if user has sufficient credits
            ConfirmCloudCredits(Core.Client, header);

            // Login and credit checks come first, so a failed check submits nothing. The wait
            // limit then grows with the job count, 30000 per job, so three jobs give 90000.
            var submitted_jobs =
                Core.Client.SubmitRender(renderFile, header, emailMe);

            // wait for processing. This line will block until all submitted jobs
            // have completed.
            submitted_jobs =
            Core.Client.AwaitSubmittedJobs(submitted_jobs, submitted_jobs.Count * 30000, 
                () => IsRenderCanceled(), 
                LogStatus);


            // One failed job fails the whole call with the first failed job's message, and the
            // other jobs' results are dropped.
            if (submitted_jobs.Any(x => x.CurrentCompletionState == RevitRaaS.RaasJob.CompletionState.Error))
            {
                throw new System.Exception(submitted_jobs.First(x => x.CurrentCompletionState == RevitRaaS.RaasJob.CompletionState.Error).Message);
            }

            // Image paths come back in the order the client returns the submitted jobs.
            return
                submitted_jobs.Select(
                    x => x.CurrentCompletionState == RevitRaaS.RaasJob.CompletionState.Error ? null : x.FullImagePath);
        }

        private static void LogStatus(string status)
        {
            CurrentDynamoModel.OnRequestDispatcherInvoke(() => CurrentDynamoModel.Logger.Log(status));
        }

        /// <summary>
        /// A stopped Dynamo run counts as a cancel request.
        /// </summary>
        private static bool IsRenderCanceled()
        {
            return (CurrentDynamoModel != null ?  !CurrentDynamoModel.Runner.Running : true);
        }

        /// <summary>
        /// Prompts only when not already logged in. A refused or failed login throws, which stops
        /// Run before anything is priced.
        /// </summary>
        internal static void ConfirmLogin(RaaSClient client)
        {
            if (!client.IsLoggedIn())
            {
                bool loginResult = false;
                CurrentDynamoModel.OnRequestDispatcherInvoke(() => loginResult = client.ShowLoginDialog());

                if (!loginResult) 
                {
                    throw new Exception("Failed to login.  Use Revit to log in to your A360 Account.");
                }
            }
        }

        private static RenderHeader BuildRenderHeader(RaaSClient client, string spdRemoteUrl,
            IEnumerable<AbstractCloudRenderingJob> renderJobs, bool emailFlag)
        {
            var renders = renderJobs.Select(x => x.InternalRendering).ToList();

            var renderHeader = client.MakeEmptyRenderHeader("Dynamo", "DynamoRaaS" + Assembly.GetExecutingAssembly().GetName().Version.ToString(), emailFlag);

            renderHeader.Scenes[0].Renderings = renders;

            // Keeps everything before the last slash, so "a/b/scene.spd" gives "a/b"; a name with
            // no slash makes Substring throw.
            var spdDirectory = spdRemoteUrl.Substring(0, spdRemoteUrl.LastIndexOf('/'));
            // Overwrites the empty storage folder each job factory sets, so every result is stored
            // beside the uploaded scene file.
            foreach (var render in renderHeader.Scenes[0].Renderings)
            {
                render.ImageInfo.Storage.StorageFolderUrl = spdDirectory;
            }
            renderHeader.Scenes[0].SceneInfo.FileUri = spdRemoteUrl;
            

            return renderHeader;
        }

        private static void ConfirmCloudCredits(RaaSClient client, RenderHeader header)
        {
            var price = client.GetCost(header);

            // A negative quota means unlimited. A price of 12 with a quota of 10 throws; with a
            // quota of -1 it passes and is shown as "Unlimited".
            if (price.price> price.quota && price.quota >= 0)
            {
                var text = string.Format("You do not have enough cloud credits to submit the rendering!  \n\nThis job will require {0} out of {1} cloud credits currently in your quota on A360.  ", 
                    (int)price.price, (int)price.quota);
                throw new Exception(text);
            }
            var quotaString = price.quota < 0 ? "Unlimited" : price.quota.ToString();
            //verify user still wants to submit
            if (DismissDialog || price.price <= 0)
            {
                return;
            }
            var messageResult = false;            
            CurrentDynamoModel.OnRequestDispatcherInvoke(() =>
                {
                    var text = string.Format("You are submitting {0} jobs that will require {1} out of {2} cloud credits currently in your quota on A360.  \n\nWould you like to continue?",
                    header.Scenes[0].Renderings.Count,(int)price.price, quotaString);
                    SimpleRaaS.DismissableMessageBox dialog = new SimpleRaaS.DismissableMessageBox(text, "Cloud Render Uses A360 Cloud Credits!");
                    dialog.ShowDialog();
                    messageResult = dialog.Continue;
                    DismissDialog = dialog.DismissNextTime; });
            // Closing the dialog without pressing Yes leaves Continue false, so that also cancels.
            if (!messageResult)
            {
                throw new Exception("Rendering cancelled by user");
            }
        }
    }
}
