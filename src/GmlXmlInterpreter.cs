using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using VidLibNet;
using Cyvovo.Beldalio.KuntaGml.Common;
using Cyvovo.Beldalio.KuntaGml.KuntaGml;

namespace Cyvovo.Beldalio.GmlXmlToFvp
{
    /// <summary>
    /// Reads GML 3.1 geometry elements. The first value of a position is X and the second Y, as
    /// written; the axes are swapped by the client when the coordinate system says so.
    /// </summary>
    public static class GmlXmlInterpreter
    {
        private static readonly XmlNamespaceManager nm = XmlHelper.NamespaceManager;

        /// <summary>
        /// gml:Point, from its gml:pos.
        /// </summary>
        public static List<IGmlGeometry> GetPoint(XmlElement point)
        {
            List<IGmlGeometry> ret = new List<IGmlGeometry>();
            XmlNode pos = point.SelectSingleNode("gml:pos", nm);
            if (pos != null)
            {
                double[] v = ToDoubles(pos.InnerText);
                ret.Add(new GmlPoint(v[0], v[1], 0));
            }
            return ret;
        }

        /// <summary>
        /// gml:Curve: the positions of all its segments in order as one PolyArc. The point where
        /// one segment ends and the next begins is taken once.
        /// </summary>
        public static List<IGmlGeometry> GetCurve(XmlElement curve)
        {
            PolyArc pa = new PolyArc();
            foreach (XmlNode posList in curve.SelectNodes("gml:segments/*/gml:posList", nm))
            {
                AppendPositions(pa, posList.InnerText, false);
            }
            return new List<IGmlGeometry> { new GmlPolyArc(pa) };
        }

        /// <summary>
        /// gml:Surface: the exterior and interior rings of each patch, each a closed PolyArc.
        /// </summary>
        public static List<IGmlGeometry> GetSurface(XmlElement surface)
        {
            List<IGmlGeometry> ret = new List<IGmlGeometry>();
            foreach (XmlNode posList in surface.SelectNodes("gml:patches/*/*/gml:LinearRing/gml:posList", nm))
            {
                PolyArc ring = new PolyArc();
                AppendPositions(ring, posList.InnerText, true);
                ring.MakeClosed();
                ret.Add(new GmlPolyArc(ring));
            }
            return ret;
        }

        private static void AppendPositions(PolyArc pa, string posList, bool ring)
        {
            double[] v = ToDoubles(posList);
            int n = v.Length - v.Length % 2;
            // A ring repeats its first point at the end; MakeClosed stands for that point.
            if (ring && n >= 4 && v[0] == v[n - 2] && v[1] == v[n - 1])
            {
                n -= 2;
            }
            for (int i = 0; i + 1 < n; i += 2)
            {
                Point3d p = new Point3d(v[i], v[i + 1], 0);
                if (pa.Count == 0 || pa[pa.Count - 1].DistanceTo(p) != 0)
                {
                    pa.Append(p);
                }
            }
        }

        private static double[] ToDoubles(string text)
        {
            return Array.ConvertAll(text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
                s => double.Parse(s, CultureInfo.InvariantCulture));
        }
    }
}
