/*
 * Lets geometries read from GML hand back the host's base geometries. A point is itself a Point3d
 * and returns itself, while a curve or ring wraps one PolyArc and returns that. Each call builds a
 * new list, but the geometry objects in it are shared, not copied.
 */
using System.Collections.Generic;
using VidLibNet;

namespace Cyvovo.Beldalio.KuntaGml.KuntaGml
{
    /// <summary>
    /// A geometry read from GML, made of the host's base geometries.
    /// </summary>
    public interface IGmlGeometry
    {
        List<Geometry> GetBaseGeometries();
    }

    public class GmlPoint : Point3d, IGmlGeometry
    {
        public GmlPoint(double x, double y, double z) : base(x, y, z)
        {
        }

        public List<Geometry> GetBaseGeometries()
        {
            return new List<Geometry> { this };
        }
    }

    public class GmlPolyArc : IGmlGeometry
    {
        private PolyArc polyArc;

        public GmlPolyArc(PolyArc polyArc)
        {
            this.polyArc = polyArc;
        }

        public List<Geometry> GetBaseGeometries()
        {
            return new List<Geometry> { polyArc };
        }
    }
}
