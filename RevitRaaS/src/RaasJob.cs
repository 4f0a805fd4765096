/*
 * Tracks one cloud rendering job in a job monitor. It polls the render service for status and
 * progress, turns the result into completion states and progress values for data binding, and
 * downloads the finished image into a local folder. UpdateStatus queries the service, then passes
 * each state change to ExecuteAsyncIfPossible, so the change runs on the UI dispatcher when one is
 * given. On a Finished status it marks the job done and calls TryGetFullImage, either inline or on
 * a new thread. TryGetFullImage sets Downloading, fetches the file through DownloadRemoteFile and
 * ends in Finished or Error, while the property setters raise change notifications so bound views
 * refresh.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.RaaS.Service.Mini;

using JobMonitor;
using Microsoft.Practices.Prism.Commands;
using System.Windows.Threading;
using System.Net;

namespace RevitRaaS
{
  public class RaasJob : JobMonitor.JobBase
  {
    /// <summary>
    /// Static counter shared by every job in the process; the constructor takes its current value
    /// and then post-increments it, so the first job gets 0, the next 1, and so on.
    /// </summary>
    public static int SessionJobNumber = 0;
    
    private bool _showingData = false;
    private string _id;
    private float _progress = 0.0f;
    private RenderHeader _header;
    private string _bitmapImagePath;

    /// <summary>
    /// Holds DateTime.Now.Ticks from the most recent completed status pass, so 0 means no pass has
    /// finished yet.
    /// </summary>
    private long _lastUpdate = 0;

    /// <summary>
    /// Shared by all jobs; it defaults to the system temp path, and downloaded images go into a
    /// RaaS subfolder beneath it.
    /// </summary>
    private static string deliveryFolder = System.IO.Path.GetTempPath();
    private DelegateCommand _removeCommand;
    private DelegateCommand _toggleShowingDataCommand;
    private string _fullImageRemoteUrl;
    private JobMonitor.JobMonitor _parentMonitor;
    private int _jobNumber;

    public enum JobType {Daylighting, Rendering};
    private JobType _currentJobType = JobType.Daylighting;

    /// <summary>
    /// The path to copy images to
    /// </summary>
    public static string DeliveryFolder
    {
      get => deliveryFolder;
      set => deliveryFolder = value;
    }

    public DelegateCommand RemoveCommand
    {
      get => _removeCommand;
      set => _removeCommand = value;
    }

    public DelegateCommand ToggleShowingDataCommand
    {
      get => _toggleShowingDataCommand;
      set => _toggleShowingDataCommand = value;
    }

    public string Id
    {
      get
      {
        return _id;
      }

      set
      {
        _id = value;
        RaisePropertyChanged("Id");
      }
    }

    public float Progress
    {
      get
      {
        return _progress;
      }

      set
      {
        _progress = value;
        RaisePropertyChanged("Progress");
      }
    }

    public RenderHeader Header
    {
      get
      {
        return _header;
      }

      set
      {
        _header = value;
        RaisePropertyChanged("Header");
        // RenderingJson, SceneInfoJson and HeaderJson are computed from the header on each read,
        // so they are notified here instead of having setters of their own.
        RaisePropertyChanged("RenderingJson");
        RaisePropertyChanged("SceneInfoJson");
        RaisePropertyChanged("HeaderJson");
      }
    }

    public string HeaderJson
    {
      get
      {
        string unformattedResult = RevitRaaS.Utility.JSONHelper.ToJson(Header);
        // Serializes the header, parses that text back into a generic object and serializes it
        // again with indentation, which only pretty-prints the JSON.
        return Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.JsonConvert.DeserializeObject(unformattedResult), Newtonsoft.Json.Formatting.Indented);
      }
    }

    public string RenderingJson
    {
      get
      {
        // Reads only the first scene's first rendering, so the header must hold at least one of
        // each or this getter throws.
        return RevitRaaS.Utility.JSONHelper.ToJson(_header.Scenes[0].Renderings[0]);
      }
    }

    public string SceneInfoJson
    {
      get
      {
        // Like RenderingJson, this needs at least one scene in the header.
        return RevitRaaS.Utility.JSONHelper.ToJson(_header.Scenes[0].SceneInfo);
      }
    }

    public bool ShowingData
    {
      get
      {
        return _showingData;
      }

      set
      {
        _showingData = value;
        RaisePropertyChanged("ShowingData");
      }
    }

    public string FullImagePath
    {
      get
      {
        return _bitmapImagePath;
      }

      set
      {
        _bitmapImagePath = value;
        RaisePropertyChanged("FullImagePath");
      }
    }

    public string FullImageRemoteUrl
    {
      get => _fullImageRemoteUrl;
      set => _fullImageRemoteUrl = value;
    }

    public JobMonitor.JobMonitor ParentMonitor
    {
      get => _parentMonitor;
      set => _parentMonitor = value;
    }

    public long LastUpdate
    {
      get
      {
        return _lastUpdate;
      }

      set
      {
        _lastUpdate = value;
        RaisePropertyChanged("LastUpdate");
      }
    }

    public JobType CurrentJobType
    {
      get
      {
        return _currentJobType;
      }

      set
      {
        _currentJobType = value;
        RaisePropertyChanged("CurrentJobType");
      }
    }

    public int JobNumber
    {
      get => _jobNumber;
      set => _jobNumber = value;
    }

    /// <summary>
    /// UpdateStatus checks this first; setting it to false stops all polling for this job without
    /// changing its state.
    /// </summary>
    public bool AllowUpdateStatus = true;

    public RaasJob(string name, string id, JobType type, RenderHeader header, JobMonitor.JobMonitor parentMonitor)
    {
      CurrentJobType = type;
      Name = name;
      JobNumber = SessionJobNumber++;
      Id = id;
      // Jobs start Pending, which UpdateStatus skips, so polling begins only once the state is set
      // to another value.
      CurrentCompletionState = CompletionState.Pending;
      Header = header;
      ParentMonitor = parentMonitor;
      RemoveCommand = new DelegateCommand(RemoveFromParent);
      ToggleShowingDataCommand = new DelegateCommand(() => ShowingData = !ShowingData);
    }

    private void RemoveFromParent()
    {
      if (ParentMonitor != null)
      {
        // Removes this job from the monitor's Jobs collection; with no parent the command does
        // nothing.
        ParentMonitor.Jobs.Remove(this);
      }
      
    }

    public override void UpdateStatus(object sync, Dispatcher uiDispatcher, Action<string> statusCallback)
    {
      // sync must be a boxed bool; the cast sits outside the try block, so any other value throws
      // to the caller.
      bool synchronous = (bool)sync;
      // only proceed if it makes sense to
      
      if (!AllowUpdateStatus) return;
      // Terminal states, Pending and Downloading are skipped; the Downloading check keeps a second
      // download from starting while TryGetFullImage is running.
      if (CurrentCompletionState == CompletionState.Finished ||
          CurrentCompletionState == CompletionState.Error ||
          CurrentCompletionState == CompletionState.Cancelled ||
          CurrentCompletionState == CompletionState.Pending ||
          CurrentCompletionState == CompletionState.Downloading)
      {
        return;
      }
      

      

      try
      {
        RenderingStatus status;
        float currentProgress;
        RenderResponse  renderResp;
        // Blocking service call on the calling thread; an exception from it lands in the catch
        // below and marks the job Error.
        RenderServiceEntry.QueryRenderStatus(Autodesk.Revit.AdWebServicesBase.GetInstance(), Id, out status, out currentProgress, out renderResp);

        if (statusCallback != null)
        {
          // Progress arrives as a fraction, so 0.4567 becomes 45.67, which G3 formatting shows as
          // "45.7%".
          statusCallback("Render Job " + JobNumber + " of " + Name + ": Rendering... " + (currentProgress*100.0f).ToString("G3") + "%");
        }


        // send an update through to the UI
        ExecuteAsyncIfPossible(() =>
        {
          // update our image url
          if (renderResp != null && renderResp.renderings.Count > 0 && renderResp.renderings[0].Storage.Output != null)
          {
            string imageUrl = "";
            // The Image entry is preferred; when it is missing, TryGetValue leaves imageUrl null
            // and the Thumbnail entry is tried instead.
            renderResp.renderings[0].Storage.Output.TryGetValue("Image", out imageUrl);
            if (string.IsNullOrEmpty(imageUrl))
              renderResp.renderings[0].Storage.Output.TryGetValue("Thumbnail", out imageUrl);
            FullImageRemoteUrl = imageUrl;
          }

          Progress = currentProgress;

          if (status == RenderingStatus.Finished)
          {
            if (statusCallback != null)
            {
              statusCallback("Render Job " + JobNumber + " of " + Name + ": Downloading... ");
            }

            // set options
            Progress = 1.0f;
            // Setting Finished here also makes any later UpdateStatus call return early, so only
            // one download is started for this job.
            CurrentCompletionState = CompletionState.Finished;

            string format;
            if (CurrentJobType == JobType.Daylighting)
            {
              // Daylighting results are fetched from the HDR data URL and saved with the sdf
              // extension, which also turns on compressed transfer in DownloadRemoteFile.
              FullImageRemoteUrl = renderResp.renderings[0].Storage.Data.ImageHDR;
              format = "sdf";
            }
            else
            {
              format = renderResp.renderings[0].ImageParams.RenderImageFormat;
            }


            // In synchronous mode the download runs inside this dispatched action; otherwise a new
            // thread does it so the transfer does not block the dispatcher thread.
            if (synchronous)
            {
              TryGetFullImage(uiDispatcher, format);
            }
            else
            {
              System.Threading.ThreadStart ts = new System.Threading.ThreadStart(() => TryGetFullImage(uiDispatcher, format));
              System.Threading.Thread downloadThread = new System.Threading.Thread(ts);
              downloadThread.Start();
            }
          }
          else if (status == RenderingStatus.Error)
          {
            CurrentCompletionState = CompletionState.Error;
            // The server's error text for the first rendering becomes the job message.
            Message = renderResp.renderings[0].JobInfo.JobErrorStr;
          }
          else if (status == RenderingStatus.Canceled)
          {
            CurrentCompletionState = CompletionState.Cancelled;
          }
          else
          {
            CurrentCompletionState = CompletionState.Rendering;
          }

          LastUpdate = DateTime.Now.Ticks;
        }, uiDispatcher);
      }
      catch (Exception)
      {
        ExecuteAsyncIfPossible(() =>
        {
          CurrentCompletionState = CompletionState.Error;
          LastUpdate = DateTime.Now.Ticks;
        }
        , uiDispatcher);
      }
    }

    /// <summary>
    /// Executes an action on the UI thread
    /// </summary>
    /// <param name="del"></param>
    public static void ExecuteAsyncIfPossible(Action del, Dispatcher uiDispatcher)
    {
      if (uiDispatcher != null)
      {
        // BeginInvoke queues the action and returns at once, so the change takes effect later on
        // the dispatcher thread; with no dispatcher the action runs inline on the caller's thread.
        uiDispatcher.BeginInvoke(del);
      }
      else
      {
        del();
      }
    }

    public static void DownloadRemoteFile(string uri, string fileName, bool unzip)
    {
      HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(uri);
      if (unzip)
      {
        // Compression is requested and decoded automatically, so the saved file holds the
        // decompressed bytes.
        httpRequest.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
        httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
      }
      HttpWebResponse httpResponse = (HttpWebResponse)(httpRequest.GetResponse());
      // Only 200, 301 and 302 responses are saved; for any other status nothing is written, and
      // TryGetFullImage then reports an error.
      if (httpResponse.StatusCode == HttpStatusCode.OK ||
          httpResponse.StatusCode == HttpStatusCode.MovedPermanently ||
          httpResponse.StatusCode == HttpStatusCode.Found)
      {
        using (System.IO.Stream responseStream = httpResponse.GetResponseStream())
        {
          // Save the data into a local file 
          using (System.IO.Stream localFileStream = System.IO.File.OpenWrite(fileName))
          {
            byte[] buffer = new byte[4096];
            int bytesSize = 0;
            do
            {
              // Copies in 4096-byte chunks until Read returns 0; the final pass writes zero bytes.
              bytesSize = responseStream.Read(buffer, 0, buffer.Length);
              localFileStream.Write(buffer, 0, bytesSize);
            } while (bytesSize != 0);
          }
        }
      }
      httpResponse.Close();
    }

    public void TryGetFullImage(Dispatcher dispatcher, string format)
    {
      // update the user interface to reflect downloading
      ExecuteAsyncIfPossible(() => { CurrentCompletionState = CompletionState.Downloading; Progress = 0.0f; }, dispatcher);

      string raasFolder = System.IO.Path.Combine(DeliveryFolder, "RaaS");

      try
      {
        if (!System.IO.Directory.Exists(raasFolder)) System.IO.Directory.CreateDirectory(raasFolder);
        // The file name is the job name followed by the id and the format, so Name "Lobby", Id
        // "42" and format "sdf" give Lobby42.sdf under DeliveryFolder\RaaS.
        String fn = System.IO.Path.Combine(raasFolder, this.Name + Id + "." + format);
        DownloadRemoteFile(FullImageRemoteUrl, fn, format == "sdf");
        // Existence is checked instead of trusting the call, because a non-OK status returns
        // without writing a file.
        if (System.IO.File.Exists(fn))
        {
          ExecuteAsyncIfPossible(() =>
          {
            Progress = 1.0f;
            FullImagePath = fn;
            CurrentCompletionState = CompletionState.Finished;
          }, dispatcher);
          
        }
        else
        {
          ExecuteAsyncIfPossible(() =>
          {
            CurrentCompletionState = CompletionState.Error;
            Message = "The image doesn't seem to be there.";
          }, dispatcher);
          
        }
      }
      catch (Exception)
      {
        // Any failure while creating the folder or downloading ends in Error with a generic
        // message.
        ExecuteAsyncIfPossible(() =>
        {
          CurrentCompletionState = CompletionState.Error;
          Message = "There was an error downloading the image";
        }, dispatcher);
        
      }
    }

    /// <summary>
    /// Tries to cancel this job with the server
    /// </summary>
    internal void TryCancel()
    {
      
      // Without a server id there is nothing to cancel, so the state is left unchanged.
      if (Id != null)
      {
        try
        {
          RenderServiceEntry.CancelRender(Autodesk.Revit.AdWebServicesBase.GetInstance(), Id);
          
          // Unlike UpdateStatus, these state changes run directly on the calling thread and not
          // through a dispatcher.
          CurrentCompletionState = CompletionState.Cancelled;
        }
        catch (Exception ex)
        {
          CurrentCompletionState = CompletionState.Error;
          Message = ex.Message;
          
        }
      }
    }
  }
}
