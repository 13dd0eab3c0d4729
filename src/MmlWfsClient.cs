/*
 * Downloads property boundaries, parcel label points and boundary marks from a WFS service and
 * turns them into drawable geometry packets that carry attribute data. Each public fetch method
 * subscribes parsing handlers to HandleResponseWithProgress, sends GetFeature requests for
 * bounding boxes through RequestFeatures, and then unsubscribes. RequestFeatures parses each
 * response and passes it to the error handler. It passes the response to the subscribed parsers
 * only when fewer than MaxFeatures members came back. Every parser records features in
 * LastUniqueGeometries by gml:id, so a feature returned by several tiles or requests is emitted
 * once per fetch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using System.Windows;

using VidLibNet;
using Fvp.Base.Drawing.Extensions;

using Cyvovo.Beldalio.KuntaGml.Common;
using Cyvovo.Beldalio.KuntaGml.KuntaGml;
using Cyvovo.Beldalio.GmlXmlToFvp;
using FVP.Base.Drawing.Entity;
using FVP.Base.Drawing;

namespace Cyvovo.Beldalio.KuntaGml.MmlWfs
{
    /// <summary>
    /// Relies on the base WfsClient for _url, User, Pwd, SelectedEpsg and the temp-file logging
    /// used in RequestFeatures.
    /// </summary>
    public class MmlWfsClient : WfsClient 
    {
        /// <summary>
        /// Receives one tile's finished packets; the boundary fetch calls it from parallel worker
        /// threads.
        /// </summary>
        public delegate void AddGeometriesDelegate( List<GeometryPacket> geometries);
        /// <summary>
        /// Gets every parsed response, whether it is a feature collection or an exception report.
        /// </summary>
        public delegate void HandleErrorResponseDelegate(XmlDocument doc);
        /// <summary>
        /// Gets a parsed feature collection plus the buffer that the current tile's packets must be
        /// appended to.
        /// </summary>
        public delegate void HandleResponseWithProgressDelegate(XmlDocument doc, List<GeometryPacket> currentGeomBuffer);
        private const string AppName = "KuntaGml";
        private const double TextSize = 3.5;

        /// <summary>
        /// Maps a feature's gml:id to the packets built for it, and is replaced at the start of
        /// each fetch. It is concurrent because parsers for several tiles run at once. TryAdd
        /// settles the case where two threads pass the ContainsKey check for the same id: only the
        /// winner appends its packets to its buffer.
        /// </summary>
        public ConcurrentDictionary<string,List<GeometryPacket>> LastUniqueGeometries;
        public List<string> LastBatchNames;
        /// <summary>
        /// Multicast: every subscribed parser runs, in subscription order, on each response that
        /// RequestFeatures accepts.
        /// </summary>
        public HandleResponseWithProgressDelegate HandleResponseWithProgress;
        /// <summary>
        /// Subscribed for the duration of a fetch so that service exception reports are shown to
        /// the user.
        /// </summary>
        public HandleErrorResponseDelegate HandleErrorResponse;

        /// <summary>
        /// Sent as MAXFEATURES. A response with exactly this many featureMember elements is treated
        /// as cut off: it is not parsed, and RecurseRequestFeatures asks again with smaller boxes.
        /// </summary>
        public const int MaxFeatures = 2000;


        /// <summary>
        /// Resolves the wfs, gml, ktjkiiwfs and ows prefixes that every XPath in this class uses.
        /// </summary>
        XmlNamespaceManager nm = XmlHelper.NamespaceManager;
        /// <summary>
        /// Invariant culture, so coordinate text parses with a dot as the decimal separator
        /// whatever the machine locale is.
        /// </summary>
        NumberFormatInfo nfi = NumberFormatInfo.InvariantInfo;

        public MmlWfsClient() : base() 
        {
        }


        /// <summary>
        /// Runs two passes over the same partition of bbTotal: boundary curves first, then parcel
        /// identifier points. Only one parser is subscribed during each pass, so each pass reads
        /// only its own feature type. The result is every packet stored in LastUniqueGeometries,
        /// from both passes.
        /// </summary>
        public List<GeometryPacket> FetchGeometriesBoundariesAndIds(BoundingBox bbTotal, AddGeometriesDelegate AddGeometries)
        {
            LastUniqueGeometries = new ConcurrentDictionary<string, List<GeometryPacket>>();

            List<BoundingBox> bbList;

            // Added per call and removed at the end, so the handler does not pile up on the
            // delegate across calls.
            HandleErrorResponse += HandleResponseErrorMessage;

              // first get the geometries
            this.HandleResponseWithProgress += HandleResponseKiinteistorajanSijaintitiedot;
            // The partition is computed again for the second pass with the same argument, so both
            // passes request the same tiles.
            bbList = bbTotal.Partition(10000000D);
            // Parallel.For returns only after every tile, including its recursive sub-requests,
            // has finished. That lets the unsubscribe after the loop run safely.
            Parallel.For(0, bbList.Count, delegate(int i)
            {
                List<GeometryPacket> gps = new List<GeometryPacket>();
                    // Each tile has its own buffer, so the parsers filling it need no lock here.
                    // RecurseRequestFeatures merges sub-tile results into it under a lock.
                    this.RecurseRequestFeatures(bbList[i], gps, "ktjkiiwfs:KiinteistorajanSijaintitiedot");
                // The axis swap runs after the recursion is complete, so each packet in the tile
                // is swapped exactly once before the caller sees it.
                if (this.SelectedEpsg.SwitchXy) gps.ForEach(g => g.SwitchXy());
                AddGeometries(gps);

            }
                );

            // Must be removed before the next pass subscribes its parser. Otherwise the point
            // responses would also be run through the curve parser.
            this.HandleResponseWithProgress -= HandleResponseKiinteistorajanSijaintitiedot;

            this.HandleResponseWithProgress += HandleResponsePalstanTunnuspisteenSijaintitiedot;
            bbList = bbTotal.Partition(10000000D);
            Parallel.For(0, bbList.Count, delegate(int i)
            {
                List<GeometryPacket> gps = new List<GeometryPacket>();
                this.RecurseRequestFeatures(bbList[i], gps, "ktjkiiwfs:PalstanTunnuspisteenSijaintitiedot");
                if (this.SelectedEpsg.SwitchXy) gps.ForEach(g => g.SwitchXy());
                AddGeometries(gps);

            }
                );



            // Restores the delegate to the state it had before this call, for both pass handlers.
            this.HandleResponseWithProgress -= HandleResponsePalstanTunnuspisteenSijaintitiedot;        

            HandleErrorResponse -= HandleResponseErrorMessage;

            // Collects the stored packets rather than the per-tile lists, so a feature seen by
            // several tiles appears once.
            List<GeometryPacket> ret = new List<GeometryPacket>();

            // Each tile's packets were swapped before AddGeometries got them; the stored ones are
            // the same packets, so they are not swapped again here.
            LastUniqueGeometries.Values.ToList().ForEach(
                g => ret.AddRange(g));
            
            return ret;
        }

        /// <summary>
        /// Requests one box. If the service returns the full MaxFeatures, it splits the box with
        /// Partition() and requests each part in parallel, recursing until a part comes back under
        /// the limit. For example, a box that returns 2000 members adds nothing itself. Its parts
        /// then add their packets through their own lists, which are merged into currentGeomBuffer.
        /// </summary>
        private void RecurseRequestFeatures(BoundingBox bb, List<GeometryPacket> currentGeomBuffer, string featureType)
        {
            // Returns -1 on any failure, and that ends the recursion for this box with no packets
            // added.
            int res = this.RequestFeatures(bb, currentGeomBuffer, featureType);

            if (res == MmlWfsClient.MaxFeatures)
            {
                // Splits only the box that hit the limit; boxes under the limit never reach this
                // point.
                List<BoundingBox> four = bb.Partition();

                Parallel.For(0, four.Count, delegate(int i)
                {
                    List<GeometryPacket> part = new List<GeometryPacket>();
                    this.RecurseRequestFeatures(four[i], part, featureType);
                    // Several parallel parts append to the same parent buffer, so the merge is
                    // locked on that list.
                    lock (currentGeomBuffer) currentGeomBuffer.AddRange(part);
                }
                    );
            }
        }


        /// <summary>
        /// Looks up registry-unit data in one request for a square around p. That request has no
        /// recursive splitting. If the response hits MaxFeatures, the parsers do not run and the
        /// result holds only the search outline.
        /// </summary>
        public List<GeometryPacket> FetchGeometriesMarks(Point3d p, AddGeometriesDelegate AddGeometries)
        {
            // 249 units on each side of p gives a box 498 units wide, in the coordinates of the
            // selected EPSG.
            BoundingBox bbTotal = new BoundingBox(
                p.X - 249, p.Y - 249,
                p.X + 249, p.Y + 249, this.SelectedEpsg.Name);
            
            // A fresh dictionary, so ids recorded by an earlier fetch do not block features from
            // being emitted again.
            LastUniqueGeometries = new ConcurrentDictionary<string, List<GeometryPacket>>();
          
            HandleErrorResponse += HandleResponseErrorMessage;

            // Both parsers read the same RekisteriyksikonTietoja response: the first adds label
            // points, the second adds boundary marks.
            HandleResponseWithProgress += HandleResponseRekisteriyksikonTietojaInfoPoint;
            HandleResponseWithProgress += HandleResponseRekisteriyksikonTietojaRajamerkinTietoja;
            
            List<GeometryPacket> geometries = new List<GeometryPacket>();

            this.RequestFeatures(bbTotal, geometries, "ktjkiiwfs:RekisteriyksikonTietoja");

            // The swap runs before the search outline is added, so the outline keeps the box's own
            // axis order.
            if (this.SelectedEpsg.SwitchXy)
            {
                geometries.ForEach(
                    g => g.SwitchXy());
            }
            // Draws the search extent with its own render setting. This packet is returned but is
            // not stored in LastUniqueGeometries.
            geometries.Add(new GeometryPacket(bbTotal.ToPolyline(), new RenderSettings("RajamerkkienHakurajaus", RenderColor.FromRGB(20000))));
            // Called once, on the calling thread, with the full list that is also returned.
            AddGeometries(geometries);

            HandleErrorResponse -= HandleResponseErrorMessage;

            HandleResponseWithProgress -= HandleResponseRekisteriyksikonTietojaInfoPoint;
            HandleResponseWithProgress -= HandleResponseRekisteriyksikonTietojaRajamerkinTietoja;
            
            return geometries;
        }

        /// <summary>
        /// Builds a label and surface packets for each PalstanTietoja feature, attaches attribute
        /// data, and emits them once per gml:id.
        /// </summary>
        private void HandleResponsePalstanTietoja(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:PalstanTietoja", this.nm);

            foreach (XmlNode n in nodes)
            {
                try
                {
                    List<GeometryPacket> gpList = new List<GeometryPacket>();

                    // A null result means the label point or the label text is missing. The
                    // feature is still processed for its surface.
                    FVP.Base.Drawing.Entity.Text txt = GetText(n);
                    if (txt != null)
                    {
                        gpList.Add(new GeometryPacket(txt, new RenderSettings("PalstanTietoja")));
                    }

                    XmlNode geomNode = n.SelectSingleNode("ktjkiiwfs:sijainti/gml:Surface", this.nm);
                    if (geomNode != null)
                    {
                        List<IGmlGeometry> geoms = GmlXmlInterpreter.GetSurface(geomNode as XmlElement);
                        this.AddGeomsToGpList(gpList, geoms, "PalstanTietoja");
                    }

                    // A missing gml:id makes Value throw. The catch then skips only this feature
                    // and the loop moves to the next one.
                    string gmlId = n.Attributes.GetNamedItem("gml:id").Value;

                    if (!this.LastUniqueGeometries.ContainsKey(gmlId))
                    {
                        // Attribute data is attached only when the id is new. The same packets go
                        // into both the stored list and the buffer, so both see the added data.
                        this.AddXdataForEachInList(n, gpList, "paivityspvm");
                        this.AddXdataForEachInList(n, gpList, "rekisteriyksikonKiinteistotunnus");

                        bool added = this.LastUniqueGeometries.TryAdd(gmlId, new List<GeometryPacket>(gpList));

                        if (added)
                        {
                            gpList.ForEach(g => currentGeomBuffer.Add(g));
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Border parts sit nested in each PalstanTietoja feature. Each part is deduplicated by its
        /// own gml:id in HandleXmlBorderInfoPart, not by the parent's id.
        /// </summary>
        private void HandleResponsePalstanTietojaKiinteistorajanTietoja(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:PalstanTietoja", this.nm);

            foreach (XmlNode n in nodes)
            {
                XmlNodeList borderInfoParts = n.SelectNodes("ktjkiiwfs:kiinteistorajanTietoja/ktjkiiwfs:KiinteistorajanTietoja", this.nm);

                foreach (XmlNode infoPart in borderInfoParts)
                {
                    this.HandleXmlBorderInfoPart(currentGeomBuffer, infoPart);
                }
            }
        }

        /// <summary>
        /// Like the border parts, each nested boundary mark is deduplicated by its own gml:id in
        /// HandleXmlBorderMark.
        /// </summary>
        private void HandleResponsePalstanTietojaRajamerkinTietoja(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:PalstanTietoja", this.nm);

            foreach (XmlNode n in nodes)
            {
                XmlNodeList borderMarks = n.SelectNodes("ktjkiiwfs:rajamerkinTietoja/ktjkiiwfs:RajamerkinTietoja", this.nm);

                foreach (XmlNode mark in borderMarks)
                {
                    this.HandleXmlBorderMark(currentGeomBuffer, mark);
                }
            }
        }

        /// <summary>
        /// Builds boundary curve packets, carrying paivityspvm and interpolointitapa as attribute
        /// data.
        /// </summary>
        private void HandleResponseKiinteistorajanSijaintitiedot(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:KiinteistorajanSijaintitiedot", this.nm);



            foreach (XmlNode n in nodes)
            {
                try
                {
                    List<GeometryPacket> gpList = new List<GeometryPacket>();

                    // interpolointitapa must exist and parse as an integer. If it does not, the
                    // feature is skipped through the catch before any packet is made.
                    XmlNode intNode = n.SelectSingleNode("ktjkiiwfs:interpolointitapa", this.nm);
                    int interpol = Convert.ToInt32(intNode.InnerText);

                    XmlNode geomNode = n.SelectSingleNode("ktjkiiwfs:sijainti/gml:Curve", this.nm);
                    if (geomNode != null)
                    {
                        List<IGmlGeometry> geoms = GmlXmlInterpreter.GetCurve(geomNode as XmlElement);

                        // When the value is 3, the first base geometry of the first curve is
                        // replaced by the single arc that ConvertToActualArcs builds from its
                        // points.
                        if (interpol == 3) {
                            geoms[0] = new GmlPolyArc(ConvertToActualArcs(geoms[0].GetBaseGeometries()[0] as PolyArc));
                        }

                        if (geoms.Count > 0)
                        {
                            geoms.ForEach(
                                g => g.GetBaseGeometries().ForEach(
                                    actual => gpList.Add(new GeometryPacket(actual, new RenderSettings("KiinteistorajanSijaintitiedot")))));
                        }
                    }

                    // The id is read after the geometry is built. A feature with a bad geometry or
                    // a missing id is skipped as a whole.
                    string gmlId = n.Attributes.GetNamedItem("gml:id").Value;

                    if (!this.LastUniqueGeometries.ContainsKey(gmlId))
                    {
                        this.AddXdataForEachInList(n, gpList, "paivityspvm");
                        this.AddXdataForEachInList(n, gpList, "interpolointitapa");
                            
                        bool added = this.LastUniqueGeometries.TryAdd(gmlId, new List<GeometryPacket>(gpList));

                        if (added)
                        {
                            gpList.ForEach(g => currentGeomBuffer.Add(g));
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        /// <summary>
        /// Emits only a text label per parcel identifier point. If GetText returns null, the list
        /// stays empty but the id is still recorded. Later copies of that feature are then skipped
        /// as well.
        /// </summary>
        private void HandleResponsePalstanTunnuspisteenSijaintitiedot(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:PalstanTunnuspisteenSijaintitiedot", nm);

            foreach (XmlNode n in nodes)
            {
                try
                {
                    List<GeometryPacket> gpList = new List<GeometryPacket>();

                    FVP.Base.Drawing.Entity.Text txt = GetText(n);
                    if (txt != null)
                    {
                        gpList.Add(new GeometryPacket(txt, new RenderSettings("PalstanTunnuspisteenSijaintitiedot")));
                    }


                    string gmlId = n.Attributes.GetNamedItem("gml:id").Value;

                    if (!this.LastUniqueGeometries.ContainsKey(gmlId))
                    {
                        this.AddXdataForEachInList(n, gpList, "paivityspvm");

                        bool added = this.LastUniqueGeometries.TryAdd(gmlId, new List<GeometryPacket>(gpList));

                        if (added)
                        {
                            gpList.ForEach(g => currentGeomBuffer.Add(g));
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }


        /// <summary>
        /// Labels come from each parcel part, while the registry unit attributes come from
        /// the parent n. Every part label therefore carries its parent's kiinteistotunnus, nimi,
        /// maapintaala and related fields.
        /// </summary>
        private void HandleResponseRekisteriyksikonTietojaInfoPoint(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:RekisteriyksikonTietoja", nm);

            foreach (XmlNode n in nodes)
            {
                // Deduplication is per parcel part, so one registry unit with several parts yields
                // one label per part.
                XmlNodeList parcelParts = n.SelectNodes("ktjkiiwfs:rekisteriyksikonPalstanTietoja/ktjkiiwfs:RekisteriyksikonPalstanTietoja", nm);

                foreach (XmlNode parcelPart in parcelParts)
                {
                    try
                    {
                        List<GeometryPacket> gpList = new List<GeometryPacket>();

                        // The id is read before the label is built, so a part without gml:id is
                        // skipped in the catch.
                        string gmlId = parcelPart.Attributes.GetNamedItem("gml:id").Value;

                        FVP.Base.Drawing.Entity.Text rekTxt = this.GetRekText(parcelPart);
                        if (rekTxt != null)
                        {
                            gpList.Add(new GeometryPacket(rekTxt, new RenderSettings("RekisteriyksikonTietojaTunnusPiste")));
                        }

                        if (!this.LastUniqueGeometries.ContainsKey(gmlId))
                        {
                            this.AddXdataForEachInList(parcelPart, gpList, "paivityspvm");
                            this.AddXdataForEachInList(parcelPart, gpList, "tekstiKartalla");
                            this.AddXdataForEachInList(parcelPart, gpList, "rekisteriyksikonKiinteistotunnus");
                            // From here on the values come from the parent unit n. Each part label
                            // carries them, while the first three lines above read from the part
                            // itself.
                            this.AddXdataForEachInList(n, gpList, "kiinteistotunnus");
                            this.AddXdataForEachInList(n, gpList, "olotila");
                            this.AddXdataForEachInList(n, gpList, "rekisteriyksikkolaji");
                            this.AddXdataForEachInList(n, gpList, "rekisterointipvm");
                            this.AddXdataForEachInList(n, gpList, "nimi");
                            this.AddXdataForEachInList(n, gpList, "maapintaala");

                            bool added = this.LastUniqueGeometries.TryAdd(gmlId, new List<GeometryPacket>(gpList));

                            if (added)
                            {
                                gpList.ForEach(g => currentGeomBuffer.Add(g));
                            }

                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Builds surface packets for registry-unit parcel parts and tags them with the part's own
        /// attributes.
        /// </summary>
        private void HandleResponseRekisteriyksikonTietojaArea(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:RekisteriyksikonTietoja", nm);

            foreach (XmlNode n in nodes)
            {
                XmlNodeList parcelParts = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:RekisteriyksikonTietoja/ktjkiiwfs:rekisteriyksikonPalstanTietoja/ktjkiiwfs:RekisteriyksikonPalstanTietoja", nm);

                foreach (XmlNode parcelPart in parcelParts)
                {
                    try
                    {
                        List<GeometryPacket> gpList = new List<GeometryPacket>();

                        // A part without a surface still gets its id recorded. It produces no
                        // packets because the attribute calls have nothing to attach data to.
                        XmlNode geomNode = parcelPart.SelectSingleNode("ktjkiiwfs:sijainti/gml:Surface", this.nm);
                        if (geomNode != null)
                        {
                            List<IGmlGeometry> geoms = GmlXmlInterpreter.GetSurface(geomNode as XmlElement);
                            this.AddGeomsToGpList(gpList, geoms, "RekisteriyksikonTietoja");
                        }

                        string gmlId = parcelPart.Attributes.GetNamedItem("gml:id").Value;

                        if (!this.LastUniqueGeometries.ContainsKey(gmlId))
                        {
                            this.AddXdataForEachInList(parcelPart, gpList, "paivityspvm");
                            this.AddXdataForEachInList(parcelPart, gpList, "tekstiKartalla");
                            this.AddXdataForEachInList(parcelPart, gpList, "rekisteriyksikonKiinteistotunnus");

                            bool added = this.LastUniqueGeometries.TryAdd(gmlId, new List<GeometryPacket>(gpList));

                            if (added)
                            {
                                gpList.ForEach(g => currentGeomBuffer.Add(g));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                }
            }
        }

        /// <summary>
        /// Selects parcel parts at the registry-unit level, then hands each nested border part to
        /// HandleXmlBorderInfoPart.
        /// </summary>
        private void HandleResponseRekisteriyksikonTietojaKiinteistorajanTietoja(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:RekisteriyksikonTietoja/ktjkiiwfs:rekisteriyksikonPalstanTietoja/ktjkiiwfs:RekisteriyksikonPalstanTietoja", nm);

            foreach (XmlNode n in nodes)
            {
                XmlNodeList borderInfoParts = n.SelectNodes("ktjkiiwfs:kiinteistorajanTietoja/ktjkiiwfs:KiinteistorajanTietoja", this.nm);

                foreach (XmlNode infoPart in borderInfoParts)
                {
                    this.HandleXmlBorderInfoPart(currentGeomBuffer, infoPart);
                }
            }
        }

        /// <summary>
        /// Same walk as the border parts, but for nested boundary marks, which HandleXmlBorderMark
        /// converts.
        /// </summary>
        private void HandleResponseRekisteriyksikonTietojaRajamerkinTietoja(XmlDocument doc, List<GeometryPacket> currentGeomBuffer)
        {
            XmlNodeList nodes = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember/ktjkiiwfs:RekisteriyksikonTietoja/ktjkiiwfs:rekisteriyksikonPalstanTietoja/ktjkiiwfs:RekisteriyksikonPalstanTietoja", nm);

            foreach (XmlNode n in nodes)
            {
                XmlNodeList borderMarks = n.SelectNodes("ktjkiiwfs:rajamerkinTietoja/ktjkiiwfs:RajamerkinTietoja", this.nm);

                foreach (XmlNode mark in borderMarks)
                {
                    this.HandleXmlBorderMark(currentGeomBuffer, mark);
                }
            }
        }

        /// <summary>
        /// Converts one boundary mark into point packets with its attributes, emitting it only if
        /// its gml:id is new. Exceptions are swallowed, so one bad mark does not stop the caller's
        /// loop over the remaining marks.
        /// </summary>
        private void HandleXmlBorderMark(List<GeometryPacket> currentGeomBuffer, XmlNode n)
        {
            try
            {
                List<GeometryPacket> gpList = new List<GeometryPacket>();

                XmlNode geomNode = n.SelectSingleNode("ktjkiiwfs:sijainti/gml:Point", this.nm);
                if (geomNode != null)
                {
                    // The mark's attributes are attached only to packets built from this point. If
                    // there is no point, the id is still recorded but nothing is emitted.
                    List<IGmlGeometry> geoms = GmlXmlInterpreter.GetPoint(geomNode as XmlElement);

                    if (geoms.Count > 0)
                    {
                        geoms.ForEach(
                            g => g.GetBaseGeometries().ForEach(
                                actual => gpList.Add(new GeometryPacket(actual, new RenderSettings("RajamerkinTietoja")))));                
                    }
                }

                string gmlId = n.Attributes.GetNamedItem("gml:id").Value;

                if (!this.LastUniqueGeometries.ContainsKey(gmlId))
                {

                    // Each value is copied to every packet in gpList, which is why these calls
                    // come after all packets are built.
                    this.AddXdataForEachInList(n, gpList, "rajamerkkilaji");
                    this.AddXdataForEachInList(n, gpList, "numero");
                    this.AddXdataForEachInList(n, gpList, "numeronSiirtymaP");
                    this.AddXdataForEachInList(n, gpList, "numeronSiirtymaI");
                    this.AddXdataForEachInList(n, gpList, "rakenne");
                    this.AddXdataForEachInList(n, gpList, "lahdeaineisto");
                    this.AddXdataForEachInList(n, gpList, "suhdeMaanpintaan");
                    this.AddXdataForEachInList(n, gpList, "olemassaolo");
                    this.AddXdataForEachInList(n, gpList, "paivityspvm");

                    bool added = this.LastUniqueGeometries.TryAdd(gmlId, new List<GeometryPacket>(gpList));

                    if (added)
                    {
                        gpList.ForEach(g => currentGeomBuffer.Add(g));
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Converts one border part into curve packets with its attributes. It uses the same
        /// once-per-id rule and swallows errors the same way as HandleXmlBorderMark.
        /// </summary>
        private void HandleXmlBorderInfoPart(List<GeometryPacket> currentGeomBuffer, XmlNode n)
        {
            try
            {
                List<GeometryPacket> gpList = new List<GeometryPacket>();

                XmlNode geomNode = n.SelectSingleNode("ktjkiiwfs:sijainti/gml:Curve", this.nm);
                if (geomNode != null)
                {
                    List<IGmlGeometry> geoms = GmlXmlInterpreter.GetCurve(geomNode as XmlElement);

                    if (geoms.Count > 0)
                    {
                        geoms.ForEach(
                            g => g.GetBaseGeometries().ForEach(
                                actual => gpList.Add(new GeometryPacket(actual, new RenderSettings("KiinteistorajanTietoja")))));                
                    }
                }

                string gmlId = n.Attributes.GetNamedItem("gml:id").Value;

                if (!this.LastUniqueGeometries.ContainsKey(gmlId))
                {

                    // The interpolointitapa value is kept only as attribute data here. Unlike
                    // HandleResponseKiinteistorajanSijaintitiedot, this method does no arc
                    // conversion.
                    this.AddXdataForEachInList(n, gpList, "kiinteistorajalaji");
                    this.AddXdataForEachInList(n, gpList, "lahdeaineisto");
                    this.AddXdataForEachInList(n, gpList, "paivityspvm");
                    this.AddXdataForEachInList(n, gpList, "interpolointitapa");

                    bool added = this.LastUniqueGeometries.TryAdd(gmlId, new List<GeometryPacket>(gpList));

                    if (added)
                    {
                        gpList.ForEach(g => currentGeomBuffer.Add(g));
                    }
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Only an ows:ExceptionReport root has this node, so an ordinary feature collection passes
        /// through without a message.
        /// </summary>
        private void HandleResponseErrorMessage(XmlDocument doc)
        {
            XmlNode textNode = doc.SelectSingleNode("/ows:ExceptionReport/ows:Exception/ows:ExceptionText", nm);

            if (textNode != null)
            {
                MessageBox.Show(textNode.InnerText);
            }
        }

        /// <summary>
        /// Reads the named ktjkiiwfs child of n and adds its text under AppName to every packet in
        /// gpList. If the child is missing or the list is empty, nothing happens. Packets added to
        /// the list later do not get the value.
        /// </summary>
        private void AddXdataForEachInList(XmlNode n, List<GeometryPacket> gpList, string nodeName)
        {
            XmlNode valueNode = n.SelectSingleNode("ktjkiiwfs:" + nodeName, this.nm);

            if (valueNode != null)
            {
                gpList.ForEach(g => g.Xdata.Add(new Xdata(AppName, nodeName, Xdata.Types.String, valueNode.InnerText)));
            }
        }

        /// <summary>
        /// Adds one packet per base geometry of every geometry in geoms.
        /// </summary>
        private void AddGeomsToGpList(List<GeometryPacket> gpList, List<IGmlGeometry> geoms, string renderName)
        {
            // Every packet created here gets the same render name.
            geoms.ForEach(
                g => g.GetBaseGeometries().ForEach(
                    actual => gpList.Add(new GeometryPacket(actual, new RenderSettings(renderName)))));
        }

        /// <summary>
        /// Builds a top-justified label at the tunnuspisteSijainti point, using the tekstiKartalla
        /// text. It returns null if the point, a Point3d result or the text is missing.
        /// </summary>
        private FVP.Base.Drawing.Entity.Text GetText(XmlNode n)
        {
            XmlNode geomNode = n.SelectSingleNode("ktjkiiwfs:tunnuspisteSijainti/gml:Point", this.nm);
            if (geomNode != null)
            {
                List<IGmlGeometry> geoms = GmlXmlInterpreter.GetPoint(geomNode as XmlElement);
                if (geoms.Count > 0 && geoms[0] is Point3d)
                {
                    XmlNode nameNode = n.SelectSingleNode("ktjkiiwfs:tekstiKartalla", this.nm);
                    if (nameNode != null)
                    {
                        Point3d p = geoms[0] as Point3d;
                        return new FVP.Base.Drawing.Entity.Text(nameNode.InnerText, p, TextSize) { VerJustify = FVP.Base.Drawing.Entity.Text.VerJustifyType.Top };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same label point as GetText but shows the rekisteriyksikonKiinteistotunnus
        /// text, centred both ways on the point.
        /// </summary>
        private FVP.Base.Drawing.Entity.Text GetRekText(XmlNode n)
        {
            XmlNode geomNode = n.SelectSingleNode("ktjkiiwfs:tunnuspisteSijainti/gml:Point", this.nm);
            if (geomNode != null)
            {
                List<IGmlGeometry> geoms = GmlXmlInterpreter.GetPoint(geomNode as XmlElement);
                if (geoms.Count > 0 && geoms[0] is Point3d)
                {
                    XmlNode nameNode = n.SelectSingleNode("ktjkiiwfs:rekisteriyksikonKiinteistotunnus", this.nm);
                    if (nameNode != null)
                    {
                        Point3d p = geoms[0] as Point3d;
                        return new FVP.Base.Drawing.Entity.Text(nameNode.InnerText, p, TextSize)
                                            {
                                                HorJustify = FVP.Base.Drawing.Entity.Text.HorJustifyType.Center,
                                                VerJustify = FVP.Base.Drawing.Entity.Text.VerJustifyType.Center
                                            };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Parses the ap:GEOM text as number pairs. The first value of each pair becomes Y and the
        /// second becomes X. For example, "10,20 30,40" gives the points (20,10) and (40,30), which
        /// form a polyline. A trailing odd number is ignored.
        /// </summary>
        private Geometry GetGeom(XmlNode fnode)
        {
            string coords = this.GetField("GEOM", fnode);

            string[] nums = coords.Split(new char[] { ' ', ',' });
            List<Point3d> pts = new List<Point3d>();

            for (int j = 0; j < nums.Length - 1; j += 2)
            {
                string nx = nums[j];
                string ny = nums[j + 1];

                pts.Add(new Point3d(Convert.ToDouble(ny,nfi), Convert.ToDouble(nx,nfi),0));
            }

            // A single pair, or two pairs that nearly coincide, comes back as one point instead of
            // a degenerate line.
            if (pts.Count == 1)
            {
                return pts[0];
            }

            if (pts.Count == 2 && pts[0].DistanceTo(pts[1])<0.00000000000001)
            {
                return pts[0];
            }
            PolyLine l = new PolyLine();
            foreach (Point3d pt in pts)
            {
                l.Append(pt);
            }

            // If the polyline's Length is below 2, the result is null. An empty GEOM text gives no
            // points and ends here.
            if (l.Length >= 2)
            {
                return l;
            }

            return null;
        }

        /// <summary>
        /// Returns the text of the ap-prefixed child, or an empty string when the child is absent
        /// or empty, so callers can split the result without a null check.
        /// </summary>
        private string GetField(string fieldName, XmlNode fnode)
        {
            XmlNode geomNode = fnode.SelectSingleNode("ap:" + fieldName, XmlHelper.NamespaceManager);

            string val = "";

            if (geomNode != null) val = geomNode.InnerText;

            if (string.IsNullOrEmpty(val)) return "";
            return val;
        }

        /// <summary>
        /// Replaces a point string with one arc through its first, middle and last points. The
        /// middle index uses integer division: 5 points give index 2, and 4 points also give index
        /// 2.
        /// </summary>
        private PolyArc ConvertToActualArcs(PolyArc pl)
        {
            PolyArc ret = new PolyArc();

            Arc a = new Arc(new Line(pl[0],pl[pl.Count-1]),pl[pl.Count/2]);

            if (ret.Count == 0) ret.Append(a.Point1);

            // Appends the end point with the arc's curvature negated, as the PolyArc segment
            // bulge.
            ret.Append(a.Point2, -a.Curvature, true);

            // Keeps the closed flag of the source point string.
            if (pl.IsClosed) ret.MakeClosed();

            return ret;
        }

       /// <summary>
       /// Sends a WFS 1.1.0 GetFeature request for one box and feature type. It returns the number
       /// of featureMember elements, or -1 on any failure. The parsers run only when that count is
       /// below MaxFeatures.
       /// </summary>
       private int RequestFeatures(BoundingBox bb, List<GeometryPacket> currentGeomBuffer, string typename)
        {
            try
            {
                XmlDocument doc = new XmlDocument();

                // _url fills the {0} placeholder. The box text includes its EPSG, and srsname asks
                // for results in the selected EPSG.
                string request = string.Format(
                    "{0}?SERVICE=WFS&VERSION=1.1.0&REQUEST=GetFeature&MAXFEATURES=" + MmlWfsClient.MaxFeatures +
                    "&BBOX=" + bb.ToStringWithEpsg() + "&typename=" + typename + "&srsname=" + this.SelectedEpsg.Name,
                    this._url);

                // The random name pairs the logged request with its logged response.
                string uniqueId = System.IO.Path.GetRandomFileName();
                WfsClient.WriteLogToTemp(typename, uniqueId, request);


                HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(request);
                // Credentials are sent only when a user name is set. PreAuthenticate sends them on
                // later requests without waiting for a challenge.
                if (this.User != string.Empty)
                {
                    httpRequest.Credentials = new NetworkCredential(this.User, this.Pwd);
                    httpRequest.PreAuthenticate = true;
                }
                string responseXml;
                // GetResponse throws on HTTP error statuses and network failures. Both end in the
                // catch and return -1.
                using (HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    responseXml = sr.ReadToEnd();
                }

                // With no resolver, LoadXml does not fetch external DTDs or entities referenced by
                // the response.
                doc.XmlResolver = null;
                doc.LoadXml(responseXml);

                WfsClient.WriteLogToTemp(typename, uniqueId, doc);

                // The error handler runs before the member count, so an exception report is shown
                // and then counts as 0 members.
                if (this.HandleErrorResponse != null) this.HandleErrorResponse(doc);


                int numMatches = doc.SelectNodes("/wfs:FeatureCollection/gml:featureMember", nm).Count;

                // A capped response returns here without parsing, so no partial tile is ever
                // recorded in LastUniqueGeometries.
                if (numMatches == MmlWfsClient.MaxFeatures) return numMatches;

                if (this.HandleResponseWithProgress != null) this.HandleResponseWithProgress(doc, currentGeomBuffer);

                return numMatches;

            }
            catch (Exception)
            {
                // -1 never equals MaxFeatures, so a failed box is neither split nor parsed, and
                // its area contributes nothing.
                return -1;
            }

        }
    }
}
