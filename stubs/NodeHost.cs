// Stand-in for the visual-programming host, written from the callers in this repository: the host model
// (dispatcher invoke, logger, runner, RunEnabled), the library attributes, the geometry and colour
// types, the document manager and the host's view wrapper. Not the host's real API.
using System;
using System.Collections.Generic;

namespace Dynamo.Models
{
    public class Logger
    {
        public List<string> Lines { get; } = new List<string>();

        public void Log(string message)
        {
            lock (Lines)
            {
                Lines.Add(message);
            }
        }
    }

    public class Runner
    {
        public bool Running { get; set; }
    }

    public class DynamoModel
    {
        public Logger Logger { get; } = new Logger();

        public Runner Runner { get; } = new Runner();

        public bool RunEnabled { get; set; } = true;

        /// <summary>
        /// No dispatcher here: the action runs inline on the calling thread.
        /// </summary>
        public void OnRequestDispatcherInvoke(Action action)
        {
            action();
        }
    }
}

namespace Autodesk.DesignScript.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public class IsVisibleInDynamoLibraryAttribute : Attribute
    {
        public IsVisibleInDynamoLibraryAttribute(bool visible)
        {
            Visible = visible;
        }

        public bool Visible { get; private set; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class SupressImportIntoVMAttribute : Attribute
    {
    }
}

namespace Autodesk.DesignScript.Geometry
{
    public class Point
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public static Point ByCoordinates(double x, double y, double z)
        {
            return new Point { X = x, Y = y, Z = z };
        }
    }

    public class Vector
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public static Vector ByCoordinates(double x, double y, double z)
        {
            return new Vector { X = x, Y = y, Z = z };
        }
    }
}

namespace DSCore
{
    public class Color
    {
        public int Alpha { get; private set; }
        public int Red { get; private set; }
        public int Green { get; private set; }
        public int Blue { get; private set; }

        public static Color ByARGB(int a, int r, int g, int b)
        {
            return new Color { Alpha = a, Red = r, Green = g, Blue = b };
        }
    }
}

namespace RevitServices.Persistence
{
    using Autodesk.Revit.UI;

    public class DocumentManager
    {
        public static DocumentManager Instance { get; } = new DocumentManager();

        public UIApplication CurrentUIApplication { get; set; }

        public UIDocument CurrentUIDocument
        {
            get { return CurrentUIApplication.ActiveUIDocument; }
        }
    }
}

namespace Revit.Elements.Views
{
    public class View3D
    {
        public View3D(Autodesk.Revit.DB.View3D view)
        {
            InternalView3D = view;
        }

        public Autodesk.Revit.DB.View3D InternalView3D { get; private set; }

        public string Name
        {
            get { return InternalView3D.Name; }
        }
    }
}
