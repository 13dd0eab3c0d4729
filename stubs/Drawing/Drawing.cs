// Stand-in for the CAD host's drawing library FVP.Base.Drawing: only the members this project calls.
using System.Collections.Generic;
using System.Linq;
using VidLibNet;

namespace FVP.Base.Drawing
{
    public class GeometryPacket
    {
        public GeometryPacket(Geometry geometry, RenderSettings renderSettings)
        {
            Geometry = geometry;
            RenderSettings = renderSettings;
        }

        public Geometry Geometry { get; }
        public RenderSettings RenderSettings { get; }
        public List<Xdata> Xdata { get; } = new List<Xdata>();

        /// <summary>Swaps X and Y of every point the geometry holds.</summary>
        public void SwitchXy()
        {
            foreach (Point3d p in Geometry.Points.Distinct())
            {
                double x = p.X;
                p.X = p.Y;
                p.Y = x;
            }
        }
    }

    public class RenderSettings
    {
        public RenderSettings(string name) : this(name, null) { }

        public RenderSettings(string name, RenderColor color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }
        public RenderColor Color { get; }
    }

    public class RenderColor
    {
        public int Rgb { get; private set; }

        public static RenderColor FromRGB(int rgb)
        {
            return new RenderColor { Rgb = rgb };
        }
    }

    public class Xdata
    {
        public enum Types { String }

        public Xdata(string app, string name, Types type, object value)
        {
            App = app;
            Name = name;
            Type = type;
            Value = value;
        }

        public string App { get; }
        public string Name { get; }
        public Types Type { get; }
        public object Value { get; }

        public override string ToString()
        {
            return App + ":" + Name + "=" + Value;
        }
    }
}

namespace FVP.Base.Drawing.Entity
{
    public class Text : Geometry
    {
        public enum HorJustifyType { Left, Center }
        public enum VerJustifyType { Baseline, Center, Top }

        public Text(string value, Point3d position, double height)
        {
            Value = value;
            Position = position;
            Height = height;
        }

        public string Value { get; }
        public Point3d Position { get; }
        public double Height { get; }
        public HorJustifyType HorJustify { get; set; }
        public VerJustifyType VerJustify { get; set; }

        internal override IEnumerable<Point3d> Points { get { return new[] { Position }; } }
    }
}
