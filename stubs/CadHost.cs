// Stand-in for the CAD host's API (Autodesk.Revit, .DB, .UI, .DB.SPD), written from the callers in this
// repository: a document with a path and 3D views, the UI application and document, the web-services
// sign-in with URL signing, and the scene exporter. Not the host's real API.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Autodesk.Revit
{
    public enum HttpMethod { Get, Post }

    public enum ParsingMode { Json }

    public class RequestParam
    {
    }

    /// <summary>
    /// The web-services sign-in: signed out until AdWebServicesBaseUI.Login.
    /// </summary>
    public class AdWebServicesBase
    {
        private static readonly AdWebServicesBase instance = new AdWebServicesBase();

        public static AdWebServicesBase GetInstance()
        {
            return instance;
        }

        public bool LoggedIn { get; set; }

        public bool IsLoggedIn()
        {
            return LoggedIn;
        }

        public string GetUserNameW()
        {
            return "user";
        }

        /// <summary>
        /// Answers the query string that signs a request for the signed-in user.
        /// </summary>
        public string SignRequest(string url, List<RequestParam> parameters, HttpMethod method, ParsingMode mode,
            string consumerKey, string consumerSecret)
        {
            string token = HttpUtility.UrlEncode(GetUserNameW());
            string signature = (method + " " + url + " " + token + " " + consumerSecret).GetHashCode().ToString("x8");
            return "?oauth_consumer_key=" + HttpUtility.UrlEncode(consumerKey) + "&oauth_token=" + token +
                "&oauth_signature=" + signature;
        }
    }

    public class AdWebServicesBaseUI
    {
        private static readonly AdWebServicesBaseUI instance = new AdWebServicesBaseUI();

        public static AdWebServicesBaseUI GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// What the user does with the login dialog: a test may make it refuse.
        /// </summary>
        public bool RefusesLogin { get; set; }

        public bool Login()
        {
            AdWebServicesBase.GetInstance().LoggedIn = !RefusesLogin;
            return !RefusesLogin;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
    }

    public class View3D
    {
        public View3D(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }
    }

    public class Document
    {
        public Document(string pathName, params View3D[] views)
        {
            PathName = pathName;
            Views = views.ToList();
        }

        /// <summary>
        /// Empty while the document has never been saved.
        /// </summary>
        public string PathName { get; set; }

        public List<View3D> Views { get; private set; }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; private set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; set; }
    }
}

namespace Autodesk.Revit.DB.SPD
{
    /// <summary>
    /// Writes a scene file: a first line "SPD", then one line "view NAME" for each exported view.
    /// </summary>
    public static class SPDExporter
    {
        private static Document document;

        public static void Initialize(Document doc)
        {
            document = doc;
        }

        /// <summary>
        /// Answers 0 when written; 1 when a view id is not one of the document's views.
        /// </summary>
        public static int Export3dViews(string path, List<int> viewIds, ref List<string> materialPresets, ref string events)
        {
            var views = viewIds.Select(id => document.Views.FirstOrDefault(v => v.Id == id)).ToList();
            if (views.Count == 0 || views.Contains(null))
            {
                return 1;
            }
            File.WriteAllLines(path, new[] { "SPD" }.Concat(views.Select(v => "view " + v.Name)));
            return 0;
        }
    }
}
