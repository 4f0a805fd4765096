using System;
using System.Globalization;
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
    /// RevitRaaS.Environment wrapper for the Dynamo UI.
    /// </summary>
    public class RenderingEnvironment
    {
        /// <summary>
        /// Location is written as "X Y", separated by a space, in the invariant culture like the time.
        /// </summary>
        public static RenderingEnvironment BySkyModelLocationDate(SkyModel skymodel, double gpsX,
            double gpsY, DateTime dateTime) 
        {
            return new RenderingEnvironment(new RevitRaaS.Environment()
            {
                Location = gpsX.ToString(CultureInfo.InvariantCulture) + " " + gpsY.ToString(CultureInfo.InvariantCulture),
                SkyModel = skymodel.InternalSkyModel,
                Time = dateTime.InternalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            });
        }

        internal RenderingEnvironment(RevitRaaS.Environment enviro)
        {
            this.InternalEnvironment = enviro;
        }

        internal RevitRaaS.Environment InternalEnvironment
        {
            get;
            private set;
        }
    }
}
