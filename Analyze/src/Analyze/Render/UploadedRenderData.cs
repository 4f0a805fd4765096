/*
 * Uploads a previously exported render data file through the RaaS client and keeps the remote name
 * the client returns.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.IO;

using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using RevitServices.Persistence;

using Autodesk.Revit.DB;

using RevitRaaS;

namespace Analyze.Render
{
    [IsVisibleInDynamoLibrary(false)]
    public class UploadedRenderData
    {
        public string RemoteFileName { get; private set; }

        public UploadedRenderData(string remoteFileName)
        {
            this.RemoteFileName = remoteFileName;
        }

        public override string ToString()
        {
            return string.Format("UploadedModelData(RemoteFileName = {0})", this.RemoteFileName);
        }

        public static UploadedRenderData Upload( ExportedRenderData renderData )
        {
            RaaSClient client = Core.Client;
            var path = renderData.OutputFileName;
            // Login is confirmed before the file check, so a login failure surfaces before a
            // missing-file error.
            CloudRendering.ConfirmLogin(client);
            if (!System.IO.File.Exists(path))
            {
                throw new ArgumentException("The path does not exist!");
            }

            // The string returned by UploadSpd becomes RemoteFileName.
            return new UploadedRenderData(client.UploadSpd(path));
        }
    }
}
