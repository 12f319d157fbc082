// Stand-in for Rhino (RhinoCommon), not the real program: the document, the command line, the
// maths helpers and the display that BoxFish calls. See README.md.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>The open document; only its tolerance is kept. The host may set it.</summary>
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }

    /// <summary>Rhino's command line: lines go to standard output.</summary>
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
    }
}

namespace Rhino.Display
{
    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public Color Diffuse { get; set; }
    }

    /// <summary>The renderer's stand-in: draws nothing, records each call with its brep and colour.</summary>
    public class DisplayPipeline
    {
        public class DrawCall
        {
            public string Kind; public Brep Brep; public Color Colour;
        }

        public List<DrawCall> Calls { get; } = new List<DrawCall>();

        public void DrawBrepWires(Brep brep, Color color, int wireDensity) =>
            Calls.Add(new DrawCall { Kind = "Wires", Brep = brep, Colour = color });

        public void DrawBrepShaded(Brep brep, DisplayMaterial material) =>
            Calls.Add(new DrawCall { Kind = "Shaded", Brep = brep, Colour = material.Diffuse });
    }
}
