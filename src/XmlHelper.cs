/*
 * Builds once the namespace manager whose prefixes the XPath queries over WFS responses use;
 * GmlXmlInterpreter keeps it in its own static field.
 */
using System.Xml;

namespace Cyvovo.Beldalio.KuntaGml.Common
{
    public static class XmlHelper
    {
        /// <summary>
        /// The prefixes used in the XPath queries of the WFS responses.
        /// </summary>
        public static readonly XmlNamespaceManager NamespaceManager = CreateNamespaceManager();

        private static XmlNamespaceManager CreateNamespaceManager()
        {
            XmlNamespaceManager nm = new XmlNamespaceManager(new NameTable());
            // Queries match by namespace URI, so a response may use other prefixes; only the
            // prefixes written in query strings, such as gml:pos, must agree with these.
            nm.AddNamespace("wfs", "http://www.opengis.net/wfs");
            nm.AddNamespace("gml", "http://www.opengis.net/gml");
            nm.AddNamespace("ows", "http://www.opengis.net/ows");
            nm.AddNamespace("ktjkiiwfs", "http://xml.nls.fi/ktjkiiwfs/2010/02");
            return nm;
        }
    }
}
