/*
 * Keeps the settings and state of a WFS client as notifying properties, each backed by a
 * NotifyObject that reports through RaisePropertyChanged. It also fetches a GetCapabilities
 * document to fill the list of offered coordinate systems. RequestCapabilities clears that list,
 * builds the request from the service address, sends it with optional credentials, parses the
 * reply as XML and reads the spatial reference systems of the first feature type. Success or
 * failure ends up in GetCapabilitiesOk, which is also the return value. Request text, responses
 * and exceptions are written to a temp folder for inspection.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Net;
using System.IO;
using System.Xml;
using VidLibNet;
using Fvp.Base.Drawing.Extensions;
using System.Globalization;

namespace Cyvovo.Beldalio.KuntaGml.MmlWfs
{
    public class WfsClient : INotifyPropertyChanged
    {
        #region Fields
        protected NotifyObject<string> _url;

        protected NotifyObject<string> _user;
        protected NotifyObject<string> _pwd;

        /// <summary>
        /// Exposed directly by Epsgs; BindingList raises list-change events, so bound lists follow
        /// Clear and Add.
        /// </summary>
        protected BindingList<Epsg> _epsgs;
        protected NotifyObject<Epsg> _selectedEpsg;

        // Bbox for GetBoundariesAndId
        protected NotifyObject<Fvp.Base.Drawing.Extensions.BoundingBox> _boundariesAndIdsFetchBbox;

        // Point for GetMarkings
        protected NotifyObject<VidLibNet.Point3d> _markingsFetchPoint;

        NotifyObject<bool> _getCapabilitiesOk;
        
        // Delegate, allows to do request in the UI thread (e.g. parsers)
        public delegate void HandleResponseDelegate(XmlDocument doc);
        public HandleResponseDelegate HandleResponse;

        private NumberFormatInfo nfi = NumberFormatInfo.InvariantInfo;

        #endregion

        public WfsClient()
        {
            _epsgs = new BindingList<Epsg>();
            _url = new NotifyObject<string>("", () => ServiceUrl, this, RaisePropertyChanged);
            _user = new NotifyObject<string>("", () => User, this, RaisePropertyChanged);
            _pwd = new NotifyObject<string>("", () => Pwd, this, RaisePropertyChanged);

            // The selected system starts as EPSG:3067 before any capabilities are read and is not
            // added to the Epsgs list.
            _selectedEpsg = new NotifyObject<Epsg>(EpsgFactory.Create("EPSG:3067"), () => SelectedEpsg, this, RaisePropertyChanged);

            _getCapabilitiesOk = new NotifyObject<bool>(false, () => GetCapabilitiesOk, this, RaisePropertyChanged);

            _boundariesAndIdsFetchBbox = new NotifyObject<Fvp.Base.Drawing.Extensions.BoundingBox>(
                null, () => BoundariesAndIdsFetchBbox, this, RaisePropertyChanged);

            // Both fetch targets start null, so NotifyObject treats the first assignment as a
            // change whatever the type.
            _markingsFetchPoint = new NotifyObject<Point3d>(null, () => MarkingsFetchPoint, this, RaisePropertyChanged);
        }

        #region Properties

        /// <summary>
        /// Gets/sets the URL of a WFS service. WFS-service is what extends the OWS, Open Web Services.
        /// </summary>
        public string ServiceUrl 
        {
            get { return _url.Value; }
            set { _url.Value = value; }
        }

        public string User 
        {
            get { return _user.Value; }
            set { _user.Value = value; }
        }

        public string Pwd 
        {
            get { return _pwd.Value; }
            set { _pwd.Value = value; }
        }

        public Epsg SelectedEpsg
        {
            get { return _selectedEpsg.Value; }
            set { _selectedEpsg.Value = value; }
        }
        public BoundingBox BoundariesAndIdsFetchBbox
        {
            get { return _boundariesAndIdsFetchBbox.Value; }
            set { _boundariesAndIdsFetchBbox.Value = value; }
        }

        public Point3d MarkingsFetchPoint
        {
            get { return _markingsFetchPoint.Value; }
            set { _markingsFetchPoint.Value = value; }
        }

        public BindingList<Epsg> Epsgs
        {
            get { return _epsgs; }
        }

        /// <summary>
        /// Status property about the Capabilities request.
        /// </summary>
        public bool GetCapabilitiesOk
        {
            get { return _getCapabilitiesOk.Value; }
            set { _getCapabilitiesOk.Value = value; }
        }

        #endregion

        #region Capabilities Request and Parse
        
        /// <summary>
        /// Gets the capabilities document.
        /// </summary>
        public bool RequestCapabilities()
        {
            // Cleared first, so a failed request leaves the list empty rather than holding entries
            // from a previous service.
            _epsgs.Clear();
            try
            {
                // _url is the NotifyObject, not the string; string.Format calls its ToString,
                // which returns the held address, so an address A becomes
                // A?SERVICE=WFS&VERSION=1.1.0&REQUEST=GetCapabilities.
                string getcap = string.Format("{0}?SERVICE=WFS&VERSION=1.1.0&REQUEST=GetCapabilities", this._url);
                // The random name pairs the request log with the response log: both use it as the
                // filename suffix, giving a .txt and an .xml file with the same stem when written
                // in the same second.
                string requestId = Path.GetRandomFileName();
                WriteLogToTemp("GetCapabilities", requestId, getcap);
                
                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(getcap);
                httpRequest.Method = "GET";
                // Credentials are attached only for a non-empty user; PreAuthenticate lets later
                // requests to the same address send them without waiting for a challenge.
                if (this.User != string.Empty)
                {
                    httpRequest.Credentials = new NetworkCredential(this.User, this.Pwd);
                    httpRequest.PreAuthenticate = true;
                }
                string serviceResponse;
                using (HttpWebResponse httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                using (StreamReader sr = new StreamReader(httpResponse.GetResponseStream()))
                {
                    serviceResponse = sr.ReadToEnd();
                }

                // Parse the response
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(serviceResponse);
                WriteLogToTemp("GetCapabilities", requestId, doc);
                // GetCapabilitiesOk becomes true only after parsing and extraction both succeed;
                // any exception from the network, the XML or a missing node falls to the catch.
                ExtractEpsgs(doc);
                GetCapabilitiesOk = true;
            }
            catch (Exception fe)
            {
                // The failure log gets its own random suffix, so it does not share a name stem
                // with the request log.
                WriteLogToTemp("GetCapabilities", Path.GetRandomFileName(), fe.ToString());
                GetCapabilitiesOk = false;
            }
            return GetCapabilitiesOk;
        }

        protected void ExtractEpsgs(XmlDocument doc)
        {
            System.Xml.XmlNamespaceManager xns = Common.XmlHelper.NamespaceManager;

            // Only the first FeatureType in the list is read; if none exists, featureTypeNode is
            // null, the next call throws, and RequestCapabilities turns that into a false result.
            XmlNode featureTypeNode = doc.SelectSingleNode("/wfs:WFS_Capabilities/wfs:FeatureTypeList/wfs:FeatureType", xns);

            // The default system is added first, so it heads the list.
            XmlNode defaultSRSNode = featureTypeNode.SelectSingleNode("wfs:DefaultSRS", xns);
            _epsgs.Add(EpsgFactory.Create(defaultSRSNode.InnerText));

            XmlNodeList otherSRSNodeList = featureTypeNode.SelectNodes("wfs:OtherSRS", xns);

            foreach (XmlNode otherSRSNode in otherSRSNodeList)
            {
                // URN-form entries are skipped: "urn:ogc:def:crs:EPSG::3067" is dropped, while
                // "EPSG:3067" is passed to EpsgFactory.
                if (!otherSRSNode.InnerText.StartsWith("urn:ogc:def:crs:"))
                {
                    _epsgs.Add(EpsgFactory.Create(otherSRSNode.InnerText));
                }
            }
        }
        #endregion

        #region INotifyPropertyChanged Members
        //Microsoft way to manually raise INotifyPropertyChanged events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Shared by all NotifyObject fields as their changed handler; the sender passed is the
        /// client itself.
        /// </summary>
        protected void RaisePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(sender, e);
        }

        #endregion

        #region LOGGING

        /// <summary>
        /// A simple testing log that writes the query to %temp-folder% in a predefined folder
        /// </summary>
        public static void WriteLogToTemp(string typename, string id, string urlWithParameters)
        {
            try
            {
                // For logging purposes
                string lt = typename.Split(new char[] { ':' }).Last();
                string tmp = Path.Combine(Path.GetTempPath(), "MMLWFS");
                // The name is the type, the local time to the second and the id without extension,
                // for example GetCapabilities_yyyyMMdd_HH_mm_ss_abcd1234. Two logs with the same
                // type and id in one second overwrite each other.
                string filename = lt + "_" + DateTime.Now.ToString("yyyyMMdd_HH_mm_ss") + "_" + Path.GetFileNameWithoutExtension(id);
                if (!Directory.Exists(tmp))
                {
                    Directory.CreateDirectory(tmp);
                }
                File.WriteAllLines(Path.Combine(tmp, filename + ".txt"), new string[] { urlWithParameters });
            }
            catch
            {
                // Don't provide a system for catching info messages at the moment.
            }
        }

        public static void WriteLogToTemp(string typename, string id, XmlDocument rdoc)
        {
            try
            {
                // For logging purposes
                string lt = typename.Split(new char[] { ':' }).Last();
                string tmp = Path.Combine(Path.GetTempPath(), "MMLWFS");
                string filename = lt + "_" + DateTime.Now.ToString("yyyyMMdd_HH_mm_ss") + "_" + Path.GetFileNameWithoutExtension(id);
                if (!Directory.Exists(tmp))
                {
                    Directory.CreateDirectory(tmp);
                }
                rdoc.Save(Path.Combine(tmp, filename + ".xml"));
            }
            catch
            {
                // Don't provide a system for catching info messages at the moment.
            }
        }
        #endregion
    }
}
