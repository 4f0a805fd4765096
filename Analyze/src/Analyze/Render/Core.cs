/*
 * Holds the process-wide cloud client and job monitor, each created on first access and then
 * reused. The client binds to Revit's current UI application. The monitor logs through the Dynamo
 * model held by CloudRendering, so that model must be set first.
 */
using Dynamo.Models;
using System;
using RevitRaaS;
using RevitServices.Persistence;
using Environment = RevitRaaS.Environment;
using Autodesk.DesignScript.Runtime;

namespace Analyze.Render
{
    [SupressImportIntoVM]
    internal static class Core
    {
        private static RaaSClient _client;
        public static RaaSClient Client
        {
            get { return _client ?? (_client = new RaaSClient(DocumentManager.Instance.CurrentUIApplication)); }
        }

        private static JobMonitor.JobMonitor _monitor;
        public static JobMonitor.JobMonitor Monitor
        {
            get
            {
                return _monitor ?? (_monitor = new JobMonitor.JobMonitor(CloudRendering.CurrentDynamoModel.Logger.Log, 400d));
            }
        }
    }
}
