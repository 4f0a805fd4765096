/*
 * Defines the data contract objects that make up a render request header, along with a few
 * helpers. RenderHeader holds user info and a list of Scene objects. Each Scene pairs a SceneInfo
 * with Rendering entries, and each Rendering's ImageInfo gathers image parameters, render
 * settings, tone mapping, storage, job info and energy settings. Field initializers supply
 * defaults, so most settings carry a value before a caller fills anything in. ViewNameID pairs a
 * view id with a name and sorts by name, and NitrogenConstants collects fixed header names and a
 * storage address.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.RaaS.Service.Mini;

using System.Runtime.Serialization;
using Microsoft.Practices.Prism.Commands;
using System.Windows.Threading;

namespace RevitRaaS
{
  class ViewNameID : IComparable
  {
    public int ViewId;
    public string ViewName;
    public Boolean IsSolarStudy;

    public ViewNameID(int id, string name)
    {
      ViewId = id;
      ViewName = name;
      // New entries start as non-solar-study views until a caller sets the flag.
      IsSolarStudy = false;
    }
    public int CompareTo(object obj)
    {
      // obj must be a ViewNameID, since any other type leaves v null and the comparison throws;
      // names are compared with string.CompareTo, which is culture-sensitive.
      ViewNameID v = obj as ViewNameID;
      return ViewName.CompareTo(v.ViewName);
    }
  }

  [DataContract]
  public class RenderHeader
  {
    [DataMember]
    public string ConsumerServiceKey;
    [DataMember]
    public string ProductVersion;    
    [DataMember]
    public UserInfo UserInfo;
    [DataMember]
    public List<Scene> Scenes;
    public RenderHeader()
    {
    }
  }

  [DataContract]
  public class SourceFileInfo
  {
    [DataMember]
    public string Accesslevel = "Private";
    [DataMember]
    public string Type = "Nitrogen";
  }

  [DataContract]
  public class Scene
  {
    [DataMember]
    public SceneInfo SceneInfo;
    [DataMember]
    public List<Rendering> Renderings = new List<Rendering>();

  }

  [DataContract]
  public class SceneInfo
  {
    [DataMember]
    public string SceneId;
    [DataMember]
    public string FileUri;
    /// <summary>
    /// Created with its defaults, so a new SceneInfo already carries a source file block with
    /// private access.
    /// </summary>
    [DataMember]
    public SourceFileInfo SourceFileInfo = new SourceFileInfo();
  }

  [DataContract]
  public class UserInfo
  {
    [DataMember]
    public string UserId;
    [DataMember]
    public string Username;
    [DataMember]
    public bool EmailFlag = true;
  }

  [DataContract]
  public class Rendering
  {
    [DataMember]
    public ImageInfo ImageInfo;
  }

  [DataContract]
  public class ImageInfo
  {
    [DataMember]
    public List<string> Actions;
    [DataMember]
    public ImageParams ImageParams;
    [DataMember]
    public Render Render;
    [DataMember]
    public ToneMap ToneMap;
    [DataMember]
    public Storage Storage;
    [DataMember]
    public JobInfo JobInfo;
    [DataMember]
    public Energy Energy;
  }

  [DataContract]
  public class ImageParams
  {
    [DataMember]
    public int RenderResolutionX = 800;
    [DataMember]
    public int RenderResolutionY = 600;
    [DataMember]
    public string RenderImageFormat = "JPEG";
    [DataMember]
    public string ResultFileName = "";
  }

  [DataContract]
  public class Render
  {
    [DataMember]
    public string RenderCameraName;
    [DataMember]
    public string RenderQuality = "BEST";
    [DataMember]
    public string RenderingType = "image";
    [DataMember]
    public string ExposureType = "advanced";
  }

  [DataContract]
  public class ToneMap
  {
    [DataMember]
    public double exposure = 8.0;
    [DataMember]
    public double highlights = 0.25;
    [DataMember]
    public double midtones = 1.0;
    [DataMember]
    public double shadows = 0.2;
    [DataMember]
    public double whitepoint = 6500;
    [DataMember]
    public double saturation = 1.0;
  }

  [DataContract]
  public class Energy
  {
    [DataMember]
    public List<Environment> Environments;
    [DataMember]
    public Sensor Sensor;
  }

  [DataContract]
  public class SkyModel
  {
    [DataMember]
    public string Type = "Perez";
    [DataMember]
    public double TBeta = 0.0836648206348;
    [DataMember]
    public double TAlpha = 1.3;
    [DataMember]
    public double DHI = 208;
    [DataMember]
    public double DNI = 784;
    [DataMember]
    public double GHI = 959;
    [DataMember]
    public double PWater = 1.3;
  }

  [DataContract]
  public class Environment
  {
    [DataMember]
    public SkyModel SkyModel;
    [DataMember]
    public string Type = "Explicit";
    /// <summary>
    /// Location holds two space-separated numbers and Time a date-time string, both kept as plain
    /// text.
    /// </summary>
    [DataMember]
    public string Location = "37.5999985 -122.300003";
    [DataMember]
    public string Time = "2010-06-21 12:00:00";
    [DataMember]
    public int TimeZoneOffset = 0;
  }

  [DataContract]
  public class Sensor
  {
    [DataMember]
    public string Type = "Rectangle";
    /// <summary>
    /// Each corner is a string of three space-separated numbers, and only three corners are stored.
    /// </summary>
    [DataMember]
    public string BottomLeft = "-13.5 -19.55 12.5";
    [DataMember]
    public string BottomRight = "31.3 -19.55 12.5";
    [DataMember]
    public string TopLeft = "-13.5 11.7 12.5";
  }

  [DataContract]
  public class Storage
  {
    [DataMember]
    public string StorageFolderUrl;
    [DataMember]
    public Dictionary<string, string> Output;
    [DataMember]
    public HDRData Data;
    [DataMember]
    public string Type = "Nitrogen";
  }

  [DataContract]
  public class RenderResolution
  {
    /// <summary>
    /// Id carries no DataMember attribute, so a data-contract serializer leaves it out and writes
    /// only the two resolution values.
    /// </summary>
    public int Id;
    [DataMember]
    public int RenderResolutionX;
    [DataMember]
    public int RenderResolutionY;
    public RenderResolution(int id, int w, int h)
    {
      Id = id;
      RenderResolutionX = w;
      RenderResolutionY = h;
    }
  }



  class NitrogenConstants
  {
    internal const string ME_USER = "@me";
    internal const string ROOT_FOLDER = "@root";
    internal const string SERVICE = "raas";

    internal const string X_ADS_ID = "x-ads-id";
    internal const string X_ADS_NAME = "x-ads-name";
    internal const string X_ADS_PARENTID = "x-ads-parentid";
    internal const string X_ADS_OWNERID = "x-ads-ownerid";
    internal const string X_ADS_META_PREFIX = "x-ads-meta";
    /// <summary>
    /// Declared static instead of const because it is built from a runtime configuration value,
    /// with "/storage" appended when the type is first used.
    /// </summary>
    internal static string StorageLocation = Autodesk.RaaS.Service.Mini.Config.StorageLocation + "/storage";
  }
}
