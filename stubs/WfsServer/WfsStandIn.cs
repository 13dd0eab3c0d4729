// Stand-in for the Finnish cadastral WFS 1.1.0 service (https://ws.nls.fi/ktjkii/wfs-2015/wfs), which can't be
// reached from here. Serves GetCapabilities and GetFeature from a data file on 127.0.0.1, with Basic authentication
// when a user is given.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace WfsServer
{
    public sealed class WfsStandIn : IDisposable
    {
        private static readonly XNamespace Wfs = "http://www.opengis.net/wfs";
        private static readonly XNamespace Gml = "http://www.opengis.net/gml";
        private static readonly XNamespace Ows = "http://www.opengis.net/ows";
        private static readonly XNamespace Ktj = "http://xml.nls.fi/ktjkiiwfs/2010/02";

        private readonly HttpListener listener = new HttpListener();
        private readonly XElement data;
        private readonly string authorization;

        /// <summary>
        /// Starts serving at once. A null user serves without authentication.
        /// </summary>
        public WfsStandIn(int port, string dataFile, string user, string password)
        {
            data = XDocument.Load(dataFile).Root;
            if (user != null)
            {
                authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            if (authorization != null && context.Request.Headers["Authorization"] != authorization)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"WFS\"");
                response.Close();
                return;
            }
            var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            XElement answer;
            switch (query["REQUEST"])
            {
                case "GetCapabilities":
                    answer = Capabilities();
                    break;
                case "GetFeature":
                    answer = Features(query["TYPENAME"], query["BBOX"], query["MAXFEATURES"]);
                    break;
                default:
                    answer = ExceptionReport("Unknown request: " + query["REQUEST"]);
                    break;
            }
            byte[] body = Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting));
            response.ContentType = "text/xml; charset=utf-8";
            response.Close(body, false);
        }

        private XElement Capabilities()
        {
            // Unlike a full WFS 1.1.0 capabilities document, this stub returns only the
            // FeatureTypeList, with no service identification or operations metadata.
            return new XElement(Wfs + "WFS_Capabilities", Namespaces(), new XAttribute("version", "1.1.0"),
                new XElement(Wfs + "FeatureTypeList",
                    data.Element("Features").Elements().Select(f => f.Name).Distinct().Select(name =>
                        new XElement(Wfs + "FeatureType",
                            new XElement(Wfs + "Name", "ktjkiiwfs:" + name.LocalName),
                            new XElement(Wfs + "DefaultSRS", (string)data.Element("DefaultSRS")),
                            data.Elements("OtherSRS").Select(srs => new XElement(Wfs + "OtherSRS", srs.Value))))));
        }

        /// <summary>
        /// The features of the type with a position inside the box (minx,miny,maxx,maxy[,crs]), at most maxFeatures.
        /// </summary>
        private XElement Features(string typeName, string bbox, string maxFeatures)
        {
            XName name = Ktj + (typeName ?? "").Split(':').Last();
            var features = data.Element("Features").Elements(name).ToList();
            if (features.Count == 0)
            {
                return ExceptionReport("Unknown type: " + typeName);
            }
            // Any crs after the fourth BBOX value is ignored here, whereas a WFS 1.1.0 service
            // reads the box in that crs.
            double[] box = (bbox ?? "").Split(',').Take(4).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            var found = features.Where(f => box.Length < 4 || InBox(f, box));
            if (maxFeatures != null)
            {
                found = found.Take(int.Parse(maxFeatures, CultureInfo.InvariantCulture));
            }
            var members = found.Select(f => new XElement(Gml + "featureMember", f)).ToList();
            return new XElement(Wfs + "FeatureCollection", Namespaces(),
                new XAttribute("numberOfFeatures", members.Count), members);
        }

        private static bool InBox(XElement feature, double[] box)
        {
            // This stub keeps a feature only when one of its vertices lies inside the box, whereas
            // a WFS BBOX filter selects any geometry that intersects the box, including one that
            // crosses it with no vertex inside.
            return feature.Descendants().Where(e => e.Name == Gml + "pos" || e.Name == Gml + "posList").Any(e =>
            {
                double[] v = e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                for (int i = 0; i + 1 < v.Length; i += 2)
                {
                    if (v[i] >= box[0] && v[i] <= box[2] && v[i + 1] >= box[1] && v[i + 1] <= box[3]) return true;
                }
                return false;
            });
        }

        private static XElement ExceptionReport(string text)
        {
            return new XElement(Ows + "ExceptionReport", new XAttribute(XNamespace.Xmlns + "ows", Ows), new XAttribute("version", "1.1.0"),
                new XElement(Ows + "Exception", new XAttribute("exceptionCode", "InvalidParameterValue"),
                    new XElement(Ows + "ExceptionText", text)));
        }

        private static object[] Namespaces()
        {
            return new object[]
            {
                new XAttribute(XNamespace.Xmlns + "wfs", Wfs), new XAttribute(XNamespace.Xmlns + "gml", Gml),
                new XAttribute(XNamespace.Xmlns + "ktjkiiwfs", Ktj)
            };
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
