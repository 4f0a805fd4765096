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
    /// A type, which can serve either as a Sky Model, or as a specification for a new Sky Model.
    /// Compatible with DateTime (when calculating solar positions) and SkyModel (during rendering).
    /// You cannot create new instances of SkyModelType in Dynamo; use SkyModel..... instead.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class SkyModelType
    {
        /// <summary>
        /// The name is stored as given with no validation; any string is accepted and is sent on
        /// unchanged by Stringify.
        /// </summary>
        internal string InternalEnum { get; set; }

        /// <summary>
        /// This does no lookup against known names, so a misspelt sky type is only discovered by
        /// whatever later consumes the string.
        /// </summary>
        public static SkyModelType ByName(string s)
        {
            return new SkyModelType(s);
        }

        private SkyModelType(string e)
        {
            this.InternalEnum = e;
        }

        public override string ToString()
        {
            return this.GetType().Name + "( " + this.InternalEnum + " )";
        }

        internal string Stringify()
        {
            return this.InternalEnum;
        }
    }

    /// <summary>
    /// A specification for type (path-tracer, photon-mapper) or degree of 
    /// detail within a particular type (100 paths per pixel, 25 paths per pixel)
    /// of a render.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class RenderType
    {
        internal string InternalEnum { get; set; }

        public static RenderType ByName(string s)
        {
            return new RenderType(s);
        }

        private RenderType(string e)
        {
            this.InternalEnum = e;
        }

        public override string ToString()
        {
            return this.GetType().Name + "( " + this.InternalEnum + " )";
        }

        /// <summary>
        /// Only "SolarStudyPreview" is renamed to the short token "ss_preview"; every other name is
        /// passed through exactly as supplied.
        /// </summary>
        internal string Stringify()
        {
            if (this.InternalEnum == "SolarStudyPreview")
                return "ss_preview";
            else
                return this.InternalEnum;
        }
    }

    /// <summary>
    /// A specification for type (path-tracer, photon-mapper) or degree of 
    /// detail within a particular type (100 paths per pixel, 25 paths per pixel)
    /// of a render.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    public class RenderQuality
    {
        /// <summary>
        /// As with RenderType, any string is accepted and Stringify returns it unchanged.
        /// </summary>
        internal string InternalEnum { get; set; }

        public static RenderQuality ByName(string s)
        {
            return new RenderQuality(s);
        }

        private RenderQuality(string e)
        {
            this.InternalEnum = e;
        }

        public override string ToString()
        {
            return this.GetType().Name + "( " + this.InternalEnum + " )";
        }

        internal string Stringify()
        {
            return this.InternalEnum;
        }
    }
}
