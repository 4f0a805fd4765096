using System.IO;
using Analyze.Render;
using Autodesk.RaaS.Service.Mini;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Dynamo.Models;
using RevitServices.Persistence;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Plays the host once for all tests: the cloud stand-in on a free loopback port, a saved project with
    /// views A and B, the host model, signed out.
    /// </summary>
    public static class Host
    {
        public static readonly CloudService Cloud = new CloudService();
        public static readonly DynamoModel Model = new DynamoModel();
        public static readonly UIApplication Application = new UIApplication();

        static Host()
        {
            Config.StorageLocation = Cloud.Location;
            Model.Runner.Running = true;
            CloudRendering.CurrentDynamoModel = Model;
            DocumentManager.Instance.CurrentUIApplication = Application;
        }

        /// <summary>
        /// Makes a fresh saved project the active document, signs in and leaves billing unpaid.
        /// </summary>
        public static Document Reset(bool signedIn = true)
        {
            var path = Path.GetTempFileName();
            var document = new Document(path, new View3D(1, "A"), new View3D(2, "B"));
            Application.ActiveUIDocument = new UIDocument(document);
            AdWebServicesBase.GetInstance().LoggedIn = signedIn;
            AdWebServicesBaseUI.GetInstance().RefusesLogin = false;
            Cloud.Quota = 0;
            Cloud.PricePerRendering = 1;
            Model.RunEnabled = true;
            return document;
        }
    }
}
