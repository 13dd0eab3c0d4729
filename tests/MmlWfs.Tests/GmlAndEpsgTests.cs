/*
 * Feeds GmlXmlInterpreter hand-built GML fragments and checks EpsgFactory's descriptions and axis
 * rules. The reader must keep the written axis order and join curve segments into one open PolyArc
 * without repeating the shared point. It must also return each surface ring closed, without its
 * repeated end point.
 */
using System.Collections.Generic;
using System.Xml;
using Cyvovo.Beldalio.GmlXmlToFvp;
using Cyvovo.Beldalio.KuntaGml.MmlWfs;
using VidLibNet;
using Xunit;

namespace MmlWfs.Tests
{
    public class GmlAndEpsgTests
    {
        private const string GmlNs = " xmlns:gml='http://www.opengis.net/gml'";

        /// <summary>
        /// The root declares the gml prefix so the interpreter's gml: XPath queries, which match by
        /// namespace URI, find the children.
        /// </summary>
        private static XmlElement Element(string root, string inner)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<gml:" + root + GmlNs + ">" + inner + "</gml:" + root + ">");
            return doc.DocumentElement;
        }

        /// <summary>
        /// Each GmlPolyArc should yield exactly one base geometry, the PolyArc it wraps.
        /// </summary>
        private static PolyArc Single(List<Cyvovo.Beldalio.KuntaGml.KuntaGml.IGmlGeometry> geoms, int i)
        {
            List<Geometry> bases = geoms[i].GetBaseGeometries();
            Assert.Single(bases);
            return Assert.IsType<PolyArc>(bases[0]);
        }

        [Fact]
        public void PointIsReadFromPosInOrder()
        {
            var geoms = GmlXmlInterpreter.GetPoint(Element("Point", "<gml:pos>6700000.5 385000.25</gml:pos>"));

            Point3d p = Assert.IsAssignableFrom<Point3d>(Assert.Single(geoms));
            // The first value stays X and the second Y: the reader itself never swaps axes.
            Assert.Equal(6700000.5, p.X);
            Assert.Equal(385000.25, p.Y);
        }

        [Fact]
        public void CurveSegmentsJoinIntoOnePolyArcWithTheJointOnce()
        {
            var geoms = GmlXmlInterpreter.GetCurve(Element("Curve",
                "<gml:segments>" +
                "<gml:LineStringSegment><gml:posList>0 0 10 0 10 5</gml:posList></gml:LineStringSegment>" +
                "<gml:LineStringSegment><gml:posList>10 5 20 5</gml:posList></gml:LineStringSegment>" +
                "</gml:segments>"));

            // The first list gives (0,0), (10,0) and (10,5). The second starts at (10,5), at
            // distance 0 from the last point, so only (20,5) is added, four points in all.
            PolyArc pa = Single(geoms, 0);
            Assert.Single(geoms);
            Assert.Equal(new[] { 0d, 10, 10, 20 }, new[] { pa[0].X, pa[1].X, pa[2].X, pa[3].X });
            Assert.Equal(new[] { 0d, 0, 5, 5 }, new[] { pa[0].Y, pa[1].Y, pa[2].Y, pa[3].Y });
            Assert.Equal(4, pa.Count);
            Assert.False(pa.IsClosed);
        }

        [Fact]
        public void SurfaceRingsComeBackClosed()
        {
            var geoms = GmlXmlInterpreter.GetSurface(Element("Surface",
                "<gml:patches><gml:PolygonPatch>" +
                "<gml:exterior><gml:LinearRing><gml:posList>0 0 10 0 10 10 0 10 0 0</gml:posList></gml:LinearRing></gml:exterior>" +
                "<gml:interior><gml:LinearRing><gml:posList>2 2 4 2 4 4 2 2</gml:posList></gml:LinearRing></gml:interior>" +
                "</gml:PolygonPatch></gml:patches>"));

            Assert.Equal(2, geoms.Count);
            PolyArc exterior = Single(geoms, 0), interior = Single(geoms, 1);
            Assert.True(exterior.IsClosed);
            // The exterior's ten values end with its first point, so n drops from 10 to 8 and four
            // points remain. Length adds the closing side from (0,10) back to (0,0), giving 4 × 10
            // = 40, checked to 9 decimal places.
            Assert.Equal(4, exterior.Count);
            Assert.Equal(40, exterior.Length, 9);
            Assert.True(interior.IsClosed);
            // The interior's four points lose the repeated (2,2), leaving three.
            Assert.Equal(3, interior.Count);
        }

        [Fact]
        public void EpsgFactoryRules()
        {
            Epsg etrsTm35 = EpsgFactory.Create("EPSG:3067");
            Assert.Equal("ETRS89 / ETRS-TM35(E,N)", etrsTm35.Description);
            Assert.False(etrsTm35.SwitchXy);

            Epsg northFirst = EpsgFactory.Create("EPSG:3047");
            Assert.Equal("ETRS89 / ETRS-TM35(N,E)", northFirst.Description);
            Assert.True(northFirst.SwitchXy);

            // An unknown code gets an empty description and is treated as needing the swap.
            Epsg unknown = EpsgFactory.Create("EPSG:9999");
            Assert.Equal("", unknown.Description);
            Assert.True(unknown.SwitchXy);
        }
    }
}
