/*
 * Connects a Revit UI session to a cloud rendering service. It exports chosen 3D views of the
 * saved active document to a temporary SPD file and builds a render header, and the caller adds
 * renderings to that header. It then uploads the file, submits the header and polls the resulting
 * jobs until they end. Jobs are paired with the ids the service returns by list position. When a
 * job monitor is supplied, changes to jobs are queued on the monitor's UI dispatcher; otherwise
 * they run on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB.SPD;
using NeonRenderingServiceAPI;
using Newtonsoft.Json;

namespace RevitRaaS
{
    using System.Security.Policy;
    using System.Threading;
    using System.Windows.Threading;

    using Autodesk.Revit.UI;
    using Autodesk.Revit.DB;
    using RevitRaaS.Utility;

    public class RaaSClient
    {
        #region Member Variables

        #endregion

        #region Properties
        /// <summary>
        /// Source of the active document; CurrentDocument reads through it on every access, so it
        /// follows whichever document is active at the time.
        /// </summary>
        public UIApplication Application { get; set; }

        /// <summary>
        /// Current Revit Document
        /// </summary>
        public Document CurrentDocument 
        { 
            get
            {
                // Yields null when no document is open in the UI, which makes
                // IsCurrentDocumentSaved return false.
                return this.Application.ActiveUIDocument?.Document;
            } 
        }

        /// <summary>
        /// Revit API to access web services
        /// </summary>
        AdWebServicesBase adService = AdWebServicesBase.GetInstance();

        /// <summary>
        /// adService handles login checks, the user name, pricing, storage authentication, upload
        /// and submission; adServiceUI is used only to show the login dialog.
        /// </summary>
        AdWebServicesBaseUI adServiceUI = AdWebServicesBaseUI.GetInstance();

        #endregion

        #region Constructors

        #endregion

        #region Public Methods
        public RaaSClient(UIApplication revitUIApplication)
        {
            AppDomain myDomain = AppDomain.CurrentDomain;
            // The handler is static and is removed before it is attached, so the AppDomain holds one
            // subscription however many RaaSClients are made.
            myDomain.AssemblyResolve -= new ResolveEventHandler(ResolveAssemblies);
            myDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssemblies);            
            this.Application = revitUIApplication;
        }

        /// <summary>
        /// Runs when the runtime cannot find an assembly. It looks in the folder holding the Revit
        /// API assembly (the one defining XYZ). Returning null lets the load failure stand for any
        /// other name.
        /// </summary>
        private static System.Reflection.Assembly ResolveAssemblies(object sender, ResolveEventArgs args)
        {
            var apiAssembly = System.Reflection.Assembly.GetAssembly(typeof(XYZ));
            if (apiAssembly == null) return null;

            var pathToAddIn = Path.GetDirectoryName(apiAssembly.Location);
            if (string.IsNullOrEmpty(pathToAddIn)) return null;

            string assemblyPath;
            // Contains matches against the full display name, such as "UIFrameworkServices,
            // Version=..., Culture=...". The UIFrameworkServices test must come before the
            // UIFramework test, because that name also contains "UIFramework" and would otherwise
            // load the wrong DLL.
            if (args.Name.Contains("SPDExporter"))
            {
                // The two add-in DLLs sit in the AddIns\RaaSForRevit subfolder, while the
                // UIFramework DLLs are taken directly from the API folder.
                assemblyPath = Path.Combine(pathToAddIn, @"AddIns\RaaSForRevit\SPDExporter.dll");
                return System.Reflection.Assembly.LoadFrom(assemblyPath);
            }

            if (args.Name.Contains("NeonRenderingServiceAPI"))
            {
                assemblyPath = Path.Combine(pathToAddIn, @"AddIns\RaaSForRevit\NeonRenderingServiceAPI.dll");
                return System.Reflection.Assembly.LoadFrom(assemblyPath);
            }

            if (args.Name.Contains("UIFrameworkServices"))
            {
                assemblyPath = Path.Combine(pathToAddIn, "UIFrameworkServices.dll");
                return System.Reflection.Assembly.LoadFrom(assemblyPath);
            }

            if (args.Name.Contains("UIFramework"))
            {
                assemblyPath = Path.Combine(pathToAddIn, "UIFramework.dll");
                return System.Reflection.Assembly.LoadFrom(assemblyPath);
            }

            return null;
        }

        /// <summary>
        /// Returns true if user is logged in with an Autodesk ID
        /// </summary>
        public bool IsLoggedIn()
        {
            return adService.IsLoggedIn();
        }
        public bool ShowLoginDialog()
        {
            return adServiceUI.Login();
        }

        public bool IsCurrentDocumentSaved()
        {
            // A never-saved document has a PathName that names no existing file, so this returns
            // false for it, as it does when no document is open.
            return this.CurrentDocument != null && System.IO.File.Exists(this.CurrentDocument.PathName);
        }

        /// <summary>
        /// On success both ref arguments are changed: pathToSPDFile gets a new temporary path and
        /// renderSetting.ViewsList is replaced. If the document is unsaved, the method returns
        /// early and neither is touched.
        /// </summary>
        public Result ExportCurrentDocumentToSpd(ref string pathToSPDFile,
            ref RenderSetting renderSetting, List<string> viewNames)
        {
            if (!this.IsCurrentDocumentSaved())
            {
                return Result.MakeError("The current document needs to be saved");
            }

            SPDExporter.Initialize(this.CurrentDocument);

            var helper = new RevitAPIHelper(this.Application);

            //Get a dictionary of viewNames and View Ids
            IDictionary<string, ViewNameID> AllViewsDictionary = helper.GetAll3DViews();

            //Filter dictionary to get only the viewsName/Id selected for rendering.
            AllViewsDictionary = AllViewsDictionary
                .Where(x => viewNames.Contains(x.Key))
                .ToDictionary(x => x.Key, x => x.Value);

            //No match for all3DViews
            if (AllViewsDictionary.Count == 0)
            {
                return Result.MakeError("There are no 3d views of the supplied names");
            }
            
            // Names in viewNames that match no 3D view are dropped without error; the method fails
            // only when none match.
            renderSetting.ViewsList = AllViewsDictionary.Values.ToList();

            pathToSPDFile = Path.GetTempPath();
            // GetTempPath ends with a separator, so plain concatenation gives a valid path, e.g.
            // "<temp>\Revit2SPD638000000000000000.spd"; the tick count gives each export a fresh
            // name.
            pathToSPDFile += string.Format("Revit2SPD{0}.spd", DateTime.Now.Ticks);

            //Get the SPD view ids to export
            List<int> spdViewIds = AllViewsDictionary.Select(m => m.Value.ViewId).ToList(); 

            //Pass in spdviewids and modify the viewlist (with resolution changes)
            renderSetting.checkImagesizeForSelection(ref spdViewIds);

            var materialPresets = new List<string>();

            int export3DViewsResult = 0;

            try
            {
                var events = string.Empty;
                export3DViewsResult = SPDExporter.Export3dViews(pathToSPDFile, spdViewIds, ref materialPresets, ref events);
            }
            catch (Exception)
            {
                // A thrown exception is mapped to -1 so it takes the same error path as a nonzero
                // exporter code.
                export3DViewsResult = -1;
            }
            
            // The file check means that a zero return which produced no file still counts as a
            // failure.
            if (export3DViewsResult != 0 || !System.IO.File.Exists(pathToSPDFile))
            {
                return Result.MakeError("SPD export failed. Check you have permissions.");
            }
            
            return Result.MakeSuccess();
        }
        
        public RenderHeader MakeEmptyRenderHeader(string consumerServiceKey, string productVersion, bool emailFlag)
        {
            // Requires an open document, since CurrentDocument is dereferenced without a check.
            var fileName = Path.GetFileName(this.CurrentDocument.PathName);
            // The scene id is the file name with its extension, e.g. "House.rvt" for
            // "C:\Projects\House.rvt".
            var sceneId = fileName;
            var userId = adService.GetUserNameW();

            // Renderings starts empty, and jobs are later created one per rendering, so the caller
            // must add renderings before submitting.
            var renderHeader = new RenderHeader
            {
                ConsumerServiceKey = consumerServiceKey,
                ProductVersion = productVersion,
                UserInfo = new UserInfo { EmailFlag = emailFlag, UserId = userId, Username = ""},
                Scenes = new List<Scene> { new Scene { SceneInfo = new SceneInfo { SceneId = sceneId },  Renderings = new List<Rendering>() } }
            };
            return renderHeader;
        }

        public RenderPrice GetCost(RenderHeader header)
        {
            // The price is computed from the header's JSON, so it reflects whatever renderings and
            // settings the header holds at call time.
            return RenderServiceEntry.GetRenderPrice(adService, JSONHelper.ToJson(header));
        }

        /// <summary>
        /// Calls UploadAndSubmitRender... then awaits it...
        /// </summary>
        public List<RaasJob> UploadSubmitAndAwaitRender(string spdPath, RenderHeader header, bool notifyUserByEmail, double maxWaitInSeconds, Action<RenderHeader, RenderPrice> cloudCreditCallback = null, Action<string> statusCallback = null)
        {
            // With a null monitor, job updates run on this thread, and the wait blocks it for up
            // to maxWaitInSeconds with no cancel callback.
            var renderJobs = UploadAndSubmitRender(spdPath, header, notifyUserByEmail, null, cloudCreditCallback, statusCallback);
            AwaitSubmittedJobs(renderJobs, maxWaitInSeconds, null, statusCallback);
            return renderJobs;
        }

        public List<RaasJob> UploadAndSubmitRender(string spdPath, RenderHeader header, bool notifyUserByEmail, JobMonitor.JobMonitor monitor, Action<RenderHeader, RenderPrice> cloudCreditCallback = null, Action<string> statusCallback = null)
        {
            var submittedJobs = new List<RaasJob>();

            // Get a reference to the dispatcher in case we need one later
            Dispatcher dispatcher = monitor != null ? monitor.UIDispatcher : null;

            // try to execute the render and upload the spd.  Note that there are all kind of exceptions this thing could generate.
            try
            {
                // Creates one job per rendering of the first scene only, named after its render
                // camera. A rendering with Energy set becomes a Daylighting job. An empty Scenes
                // list throws here and is handled by the general catch, with no jobs to mark.
                submittedJobs.AddRange(header.Scenes[0].Renderings.Select(rendering => new RaasJob(rendering.ImageInfo.Render.RenderCameraName, "", 
                    rendering.ImageInfo.Energy != null ? RaasJob.JobType.Daylighting : RaasJob.JobType.Rendering, header, monitor)
                    {                    
                        CurrentCompletionState =  JobMonitor.JobBase.CompletionState.Initializing,
                        Progress = 0.0f,
                    }));

                // add this to execute on ui thread
                if (monitor != null)
                {
                    // BeginInvoke only queues the adds, so the monitor may receive the jobs after
                    // the upload below has already started.
                    TryExecuteOnUIThread(() => submittedJobs.ForEach(monitor.Jobs.Add), dispatcher);
                }

                string userId;
                // Storage authentication yields the user id that both the upload and the stored
                // item URL require.
                RenderServiceEntry.UserStorageAuthentication(adService, out userId);
	            string outItemId;
	            RenderServiceEntry.UploadFile(adService, spdPath, userId, out outItemId);
	            string sceneUrl = NitrogenRestClient.GetStoredItemUrl(StorageItemType.File, NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, userId, outItemId);
	            // The folder URL is the scene URL without its last segment.
	            string folderUrl = sceneUrl.Substring(0, sceneUrl.LastIndexOf('/'));

	            foreach (var rendering in header.Scenes[0].Renderings)
	            {
		            // Every rendering writes its output to the folder holding the uploaded scene;
		            // e.g. a scene URL ".../files/abc" gives ".../files".
		            rendering.ImageInfo.Storage.StorageFolderUrl = folderUrl;
	            }

	            // Points the service at the uploaded SPD so the submitted header references the
	            // stored copy rather than the local path.
	            header.Scenes[0].SceneInfo.FileUri = sceneUrl;

	            if (cloudCreditCallback != null)
	            {
		            // Runs after the storage URLs are filled in and before submission, so the
		            // price it receives is for the header exactly as it will be sent.
		            cloudCreditCallback(header, GetCost(header));
					
				}

	            List<JobIdNamePair> jobList = new List<JobIdNamePair>();
	            // The returned list is paired with the jobs by position: job i takes
	            // jobList[i].id, in rendering order.
	            RenderServiceEntry.SubmitRenderRequest(adService, JSONHelper.ToJson(header), out jobList);
	            // The email preference is sent as a separate call, keyed by the header's user id.
	            RenderServiceEntry.EmailNotification(header.UserInfo.UserId, notifyUserByEmail);

                if (monitor != null)
                {
                    // if user passed in a job monitor we need to jump threads for this stuff..
                    TryExecuteOnUIThread(() =>
                    {
                        for (int i = 0; i < submittedJobs.Count; i++)
                        {
                            // This body runs later on the UI thread, possibly after
                            // UploadAndSubmitRender has returned.
                            submittedJobs[i].Id = jobList[i].id;
                            submittedJobs[i].CurrentCompletionState = JobMonitor.JobBase.CompletionState.Scheduled;
                        }
                    }, dispatcher);
                }
                else
                {
                    for (int i = 0; i < submittedJobs.Count; i++)
                    {
                        submittedJobs[i].Id = jobList[i].id;
                        submittedJobs[i].CurrentCompletionState = JobMonitor.JobBase.CompletionState.Scheduled;
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Each catch marks every job created so far as Error with a message and then
                // returns the list, so callers see failures as job states rather than as
                // exceptions.
                ShowError(submittedJobs, dispatcher, "Job unexpectedly aborted");
            }
            catch (AuthenticationException exception)
            {
                var message = "Authentication failure: " + exception.Message;
                ShowError(submittedJobs, dispatcher, message);
            }
            catch (UploadException exception)
            {
                var message = "Upload failure: " + exception.Message;
                ShowError(submittedJobs, dispatcher, message);
            }
            catch (QuotaUnavailableException)
            {
                var message = "Quota unavailable!  You need more credits.";
                ShowError(submittedJobs, dispatcher, message);
            }
            catch (Exception exception)
            {
                var message = exception.Message;
                ShowError(submittedJobs, dispatcher, message);
            }
            // After a failure before the jobs were built, the list is empty.
            return submittedJobs;
        }

        #region Multithread version of UploadAndSubmitRender
        /// <summary>
        /// Runs UploadAndSubmitRender on a background task so the UI does not freeze while it works.
        /// </summary>
        public System.Threading.Tasks.Task UploadAndSubmitRenderAsync(string spdPath, RenderHeader header, bool notifyUserByEmail, JobMonitor.JobMonitor monitor)
        {
            // The task returns no job list and passes no callbacks, so results are visible only
            // through the monitor; UploadAndSubmitRender already catches exceptions internally.
            return System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    this.UploadAndSubmitRender(spdPath, header, notifyUserByEmail, monitor);
                });
        }
        #endregion

        /// <summary>
        /// just do it without checking anything else... assumes you know what you're doing, otherwise will throw an exception...
        /// </summary>
        public List<RaasJob> SubmitRender(string spdPath, RenderHeader header, bool notifyUserByEmail)
        {
            // Nothing is uploaded or filled in here. The header is serialized as it stands, and
            // service exceptions reach the caller instead of being turned into job errors.
            var submittedJobs = header.Scenes[0].Renderings
                .Select(rendering => new RaasJob(rendering.ImageInfo.Render.RenderCameraName,"", rendering.ImageInfo.Energy != null ? RaasJob.JobType.Daylighting : RaasJob.JobType.Rendering, header, null)
                    {                    
                        CurrentCompletionState =  JobMonitor.JobBase.CompletionState.Initializing,
                        Progress = 0.0f,
                    })
                .ToList();

            List<JobIdNamePair> jobList = new List<JobIdNamePair>();
            RenderServiceEntry.SubmitRenderRequest(adService, JSONHelper.ToJson(header), out jobList);
            RenderServiceEntry.EmailNotification(header.UserInfo.UserId, notifyUserByEmail);
            
            for (int i = 0; i < submittedJobs.Count; i++)
            {
                submittedJobs[i].Id = jobList[i].id;
                submittedJobs[i].CurrentCompletionState = JobMonitor.JobBase.CompletionState.Scheduled;
            }
            
            return submittedJobs;
        }

        public string UploadSpd(string localSpdPath)
        {
            string userId;

            RenderServiceEntry.UserStorageAuthentication(adService, out userId);

            string outItemId;
            RenderServiceEntry.UploadFile(adService, localSpdPath, userId, out outItemId);

            // Returns the same stored-item URL that UploadAndSubmitRender writes into the scene's
            // FileUri.
            return NitrogenRestClient.GetStoredItemUrl(StorageItemType.File, NitrogenConstants.ME_USER, NitrogenConstants.SERVICE, userId, outItemId);
        }

        /// <summary>
        /// Polls the submitted jobs once a second until all are complete, one fails or the wait runs out.
        /// </summary>
        /// <param name="cancelCallback">A callback that when it returns true we should cancel</param>
        public List<RaasJob> AwaitSubmittedJobs(List<RaasJob> submittedJobs, double maxWaitInSeconds, Func<bool> cancelCallback = null, Action<string> statusCallback = null)
        {
            // wait for completion...
            int sleepTimeInMilliseconds = 1000;
            // Each pass polls and then sleeps one second. A fractional limit rounds up: 2.5 allows
            // passes 0, 1 and 2, so three polls. When the passes run out, the jobs are returned
            // without error, possibly still running.
            for (int i = 0; i < maxWaitInSeconds; i++)
            {
                // Continue sleeping until all the jobs are complete
                submittedJobs.ForEach(x => x.UpdateStatus(true, null, statusCallback));
                
                // Break if all finished, or one errored
                if (submittedJobs.All(x => x.CurrentCompletionState == JobMonitor.JobBase.CompletionState.Finished))
                {
                    break;
                }

                // A single failed job stops the wait, even if other jobs are still running.
                if (submittedJobs.Any(x => x.CurrentCompletionState == JobMonitor.JobBase.CompletionState.Error))
                {
                    break;
                }

                if (cancelCallback != null)
                {
                    if (cancelCallback())
                    {
                        // Requesting cancellation always ends in an exception; the message tells
                        // whether every job reached Cancelled.
                        submittedJobs.ForEach(x => x.TryCancel());

                        // break out if all jobs are canceled successfully
                        if (submittedJobs.All(x => x.CurrentCompletionState == JobMonitor.JobBase.CompletionState.Cancelled))
                        {
                            throw new Exception("Rendering cancelled!");
                        }

                        throw new Exception("One or more renders could not be cancelled!");
                    }
                }

                // Sleeping after the checks lets a finished, failed or cancelled run return
                // without a final one-second delay.
                Thread.Sleep(sleepTimeInMilliseconds);
            }
            return submittedJobs;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Marks every job passed in as Error; with a dispatcher, this runs asynchronously on the
        /// UI thread.
        /// </summary>
        private void ShowError(List<RaasJob> addedJobs, Dispatcher dispatcher, string message)
        {
            TryExecuteOnUIThread(() =>
                                 addedJobs.ForEach(job =>
                                        {
                                            job.CurrentCompletionState = JobMonitor.JobBase.CompletionState.Error;
                                            job.Message = message;
                                        }),
                dispatcher);
        }

        public void TryExecuteOnUIThread(Action del, Dispatcher dispatcher)
        {
            if (dispatcher != null)
            {
                // BeginInvoke queues the action and returns without waiting, while a null
                // dispatcher runs it at once on the caller's thread.
                dispatcher.BeginInvoke(del);
            }
            else
            {
                del();
            }
        }
        #endregion
    }

    
}
