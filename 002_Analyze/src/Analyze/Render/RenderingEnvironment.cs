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
    /// RevitRaaS.Environment wrapper for the Dynamo UI.
    /// </summary>
    public class RenderingEnvironment
    {
        /// <summary>
        /// Location is written as "X Y", separated by a space. ToString uses the current culture,
        /// so in some locales the coordinates are written with a comma as the decimal separator.
        /// </summary>
        public static RenderingEnvironment BySkyModelLocationDate(SkyModel skymodel, double gpsX,
            double gpsY, DateTime dateTime) 
        {
            return new RenderingEnvironment(new RevitRaaS.Environment()
            {
                Location = gpsX.ToString() + " " + gpsY.ToString(),
                SkyModel = skymodel.InternalSkyModel,
                Time = dateTime.InternalDateTime.ToString("yyyy-MM-dd HH:mm:ss")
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
