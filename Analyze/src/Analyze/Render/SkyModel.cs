using System;
using System.Windows.Controls;
using System.Windows;

using Autodesk.DesignScript.Geometry;
using Autodesk.DesignScript.Runtime;
using RevitServices.Persistence;

using Autodesk.Revit.DB;

using RevitRaaS;

namespace Analyze.Render
{
    /// <summary>
    /// RevitRaaS.SkyModel wrapper for the Dynamo UI.
    /// </summary>
    public class SkyModel
    {

        /// <summary>
        /// Since only performance is important on Optimo, constant sky models are used instead of
        /// more realistic solar study sky models.
        /// </summary>
        /// <param name="skymodelType">The SkyModelType typically to use.  By default, Perez.</param>
        /// <param name="diffHorizIrrad"> Refer to the Autodesk article:
        /// https://knowledge.autodesk.com/support/revit-products/learn-explore/caas/CloudHelp/cloudhelp/2016/ENU/Revit-DocumentPresent/files/GUID-F48A70D7-4598-43DD-882B-6A15924AE507-htm.html</param>
        public static SkyModel ByTypeConstants(SkyModelType skymodelType=null, double diffHorizIrrad=208, double dirNormIrrad=784,
            double globalHorizIrrad=959)
        {
            // Passing null or leaving out the type selects "Perez".
            if (skymodelType == null)
                skymodelType = SkyModelType.ByName("Perez");

            // The three irradiance values are passed through as given, with no range check and no
            // check that they agree with one another.
            return new SkyModel(new RevitRaaS.SkyModel()
            {
                DHI = diffHorizIrrad,
                DNI = dirNormIrrad,
                GHI = globalHorizIrrad,
                Type = skymodelType.Stringify()
            });
        }

        internal SkyModel(RevitRaaS.SkyModel skymodel)
        {
            this.InternalSkyModel = skymodel;
        }

        internal RevitRaaS.SkyModel InternalSkyModel
        {
            get;
            private set;
        }
    }
}
