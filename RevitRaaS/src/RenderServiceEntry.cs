/*
 * Wraps the cloud calls the add-in makes, for storage and for the rendering service.
 * UserStorageAuthentication resolves the user's storage folder id, and UploadFile takes that id to
 * store a file and return its item id. The rendering methods post or get JSON at paths under
 * Config.StorageLocation plus "/rendering". Each of them goes through Call, which signs the URL
 * and turns HTTP refusals into exceptions. Replies are read back through JSONHelper into
 * RenderPrice, JobIdNamePair lists or RenderResponse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Autodesk.Revit;
using Autodesk.RaaS.Service.Mini;
using NeonRenderingServiceAPI;
using Newtonsoft.Json;
using RevitRaaS.Utility;

namespace RevitRaaS
{
    /// <summary>
    /// The calls to the cloud: storage through NitrogenRestClient, and the rendering service beside it, which
    /// takes the render header as JSONHelper writes it and answers in the contract types.
    /// </summary>
    static class RenderServiceEntry
    {
        /// <summary>
        /// Finds, or creates, the user's folder under the service's root folder: its id is the userId that
        /// uploads and stored item urls take.
        /// </summary>
        internal static void UserStorageAuthentication(AdWebServicesBase adService, out string userId)
        {
            // The folder is named after the signed-in user's name, and only the root folder's
            // listing is searched for it.
            string folderName = adService.GetUserNameW();
            StorageResponse list = NitrogenRestClient.List(adService, NitrogenConstants.ME_USER,
                NitrogenConstants.SERVICE, NitrogenConstants.ROOT_FOLDER);
            // When the folder is found, IsFolderExisted supplies userId through its out parameter,
            // so the create step runs only for a first-time user.
            if (!NitrogenRestClient.IsFolderExisted(folderName, list, out userId))
            {
                StorageResponse created = NitrogenRestClient.CreateFolder(folderName, adService, NitrogenConstants.ME_USER,
                    NitrogenConstants.SERVICE, NitrogenConstants.ROOT_FOLDER, null);
                // The id is taken from the first folder in the create reply; a reply with no
                // folders throws on this index.
                userId = created.Response.Folders[0].id;
            }
        }

        /// <summary>
        /// Sign-in failures keep their own type so callers can ask the user to log in again. Any
        /// other failure is wrapped as UploadException, keeping the original as the inner
        /// exception.
        /// </summary>
        internal static void UploadFile(AdWebServicesBase adService, string path, string userId, out string itemId)
        {
            try
            {
                StorageResponse response = NitrogenRestClient.UploadFile(adService, NitrogenConstants.ME_USER,
                    NitrogenConstants.SERVICE, userId, path, null);
                // Only the first file in the reply is read, since a single path was uploaded.
                itemId = response.Response.Files[0].id;
            }
            catch (AuthenticationException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new UploadException(exception.Message, exception);
            }
        }

        /// <summary>
        /// Posts the same header JSON that SubmitRenderRequest sends, so the price quoted is for
        /// exactly that submission.
        /// </summary>
        internal static RenderPrice GetRenderPrice(AdWebServicesBase adService, string headerJson)
        {
            return JSONHelper.FromJson<RenderPrice>(Call(adService, HttpMethod.Post, "/price", headerJson));
        }

        internal static void SubmitRenderRequest(AdWebServicesBase adService, string headerJson, out List<JobIdNamePair> jobList)
        {
            // The reply is expected to be a JSON array of id/name pairs, one for each job the
            // service created.
            jobList = JSONHelper.FromJson<List<JobIdNamePair>>(Call(adService, HttpMethod.Post, "/jobs", headerJson));
        }

        internal static void EmailNotification(string userId, bool notify)
        {
            // Uses the shared sign-in instance rather than a passed one. Json.NET writes the
            // anonymous object as {"UserId":…,"Notify":…}, and the reply text is discarded.
            Call(AdWebServicesBase.GetInstance(), HttpMethod.Post, "/email",
                JsonConvert.SerializeObject(new { UserId = userId, Notify = notify }));
        }

        internal static void QueryRenderStatus(AdWebServicesBase adService, string jobId, out RenderingStatus status,
            out float progress, out RenderResponse response)
        {
            // A null body makes Call send a plain GET with no content.
            response = JSONHelper.FromJson<RenderResponse>(Call(adService, HttpMethod.Get, "/jobs/" + jobId, null));
            // Only the first rendering in the reply is read; an empty renderings array throws
            // here.
            JobInfo jobInfo = response.renderings[0].JobInfo;
            // Enum.Parse is case-sensitive here, so a status such as "Finished" maps to
            // RenderingStatus.Finished. Any text that is not one of the enum's names throws
            // ArgumentException.
            status = (RenderingStatus)Enum.Parse(typeof(RenderingStatus), jobInfo.JobStatus);
            progress = jobInfo.Progress;
        }

        internal static void CancelRender(AdWebServicesBase adService, string jobId)
        {
            // An empty string, unlike null, still passes the body check in Call. The POST
            // therefore carries a JSON content type and a zero-length body.
            Call(adService, HttpMethod.Post, "/jobs/" + jobId + "/cancel", "");
        }

        /// <summary>
        /// A signed call that answers the reply's text. A refusal for credits throws
        /// QuotaUnavailableException; any other refusal a WebException with the service's message.
        /// </summary>
        private static string Call(AdWebServicesBase adService, HttpMethod method, string path, string body)
        {
            string url = Config.StorageLocation + "/rendering" + path;
            // The signature is computed over the bare URL, and whatever SignUrl returns is
            // appended to it unchanged to form the request URL.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + NitrogenRestClient.SignUrl(adService, url, method));
            // Only HttpMethod.Get becomes GET; every other value is sent as POST.
            request.Method = method == HttpMethod.Get ? "GET" : "POST";
            try
            {
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    request.ContentType = "application/json";
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                // The whole reply body is returned as text; callers parse it themselves.
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException exception) when (exception.Response is HttpWebResponse refusal)
            {
                // The refusal's body becomes the exception message, so the user sees the service's
                // own explanation.
                string message = new StreamReader(refusal.GetResponseStream()).ReadToEnd();
                // HTTP 402 is the service's signal that the quota cannot cover the price.
                if (refusal.StatusCode == HttpStatusCode.PaymentRequired)
                {
                    throw new QuotaUnavailableException(message);
                }
                throw new WebException(message, exception);
            }
        }
    }
}
