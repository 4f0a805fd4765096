/*
 * Exports Revit 3D views through the RaaS client and records where the exported file went. Each
 * public Export overload reduces its input to a sequence of view names and passes it to the
 * private string overload. That overload checks that the document is saved, asks Core.Client to
 * export, and pairs the output path with the current document's path. UploadedRenderData.Upload
 * later reads OutputFileName from the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;

using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using RevitServices.Persistence;

using Autodesk.Revit.DB;

using RevitRaaS;

namespace Analyze.Render
{
    [IsVisibleInDynamoLibrary(false)]
    public class ExportedRenderData
    {
        public string OutputFileName { get; private set; }
        public string DocumentOrigin { get; private set; }

        public ExportedRenderData(string outputFileName, string documentOrigin)
        {
            this.OutputFileName = outputFileName;
            this.DocumentOrigin = documentOrigin;
        }

        public override string ToString()
        {
            return string.Format("ExportedModelData(DocumentOrigin = {0}, OutputFileName = {1})",
                this.DocumentOrigin, this.OutputFileName);
        }

        /// <summary>
        /// AnyOf( <Revit.Elements.Views.View3D | 
        ///        <Autodesk.Revit.DB.View3D | 
        ///        string (View3D name) |
        ///        List<string> (list of View3D names) |
        ///        List<Revit.Elements.Views.View3D |
        ///        List<Autodesk.Revit.DB.View3D> |
        /// )
        /// </summary>
        public static ExportedRenderData Export( Revit.Elements.Views.View3D view )
        {
            // A single view is wrapped in a one-item list, so every overload ends in the same
            // private export path.
            return ExportedRenderData.Export(new List<string> { view.Name });
        }

        // IEnumerable<Revit.Elements.Views.View3D>
        public static ExportedRenderData Export( IEnumerable<Revit.Elements.Views.View3D> view )
        {
            // Select is lazy, so view names are only read when ToList runs inside the private
            // Export.
            return ExportedRenderData.Export(view.Select(x => x.Name));
        }

        // Autodesk.Revit.DB.View3D
        public static ExportedRenderData Export( Autodesk.Revit.DB.View3D view)
        {
            return ExportedRenderData.Export(new List<string> { view.Name });
        }

        public static ExportedRenderData Export(IEnumerable<Autodesk.Revit.DB.View3D> view)
        {
            return ExportedRenderData.Export(view.Select(x => x.Name));
        }

        public static ExportedRenderData Export(string view)
        {
            return ExportedRenderData.Export(new List<string> { view });
        }

        /// <summary>
        /// An empty sequence is still passed on to the client as an empty list; nothing here
        /// rejects it.
        /// </summary>
        private static ExportedRenderData Export( IEnumerable<string> views ) 
        {
            RaaSClient client = Core.Client;
            // The saved-document check runs before any export work, so an unsaved document throws
            // without touching the client's export.
            if (!client.IsCurrentDocumentSaved())
            {
                throw new Exception("You must save the current document to export render data.");
            }

            var renderSetting = new RenderSetting();

            string outputPath = "";
            // outputPath is passed by ref so the client call can set the exported file location,
            // which becomes OutputFileName; a false return takes the success branch and true
            // throws.
            if (!(bool)client.ExportCurrentDocumentToSpd(ref outputPath, ref renderSetting, views.ToList()))
            {
                // Turns off RunEnabled on the current Dynamo model before returning the result.
                CloudRendering.CurrentDynamoModel.RunEnabled = false;
                // DocumentOrigin is the path name of the active UI document.
                return new ExportedRenderData(outputPath, DocumentManager.Instance.CurrentUIDocument.Document.PathName);
            }
            else
            {
                throw new Exception("Render data export failed.");
            }
        }
    }
}
