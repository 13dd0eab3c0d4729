// The host's part: creates the dialog, shows it, and in its draw callbacks fetches and lists the packets.
// ExampleHost <minX> <minY> <maxX> <maxY> <pointX> <pointY>, in the coordinate system selected in the dialog.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cyvovo.Beldalio.KuntaGml.MmlWfs;
using FVP.Base.Drawing;
using Fvp.Base.Drawing.Extensions;
using VidLibNet;

namespace ExampleHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            double[] v = args.Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            MmlWfsWizard wizard = new MmlWfsWizard();
            wizard.ShowWindow = w => w.ShowDialog();
            wizard.DrawBoundariesAndIds = client =>
            {
                client.BoundariesAndIdsFetchBbox = new BoundingBox(v[0], v[1], v[2], v[3], client.SelectedEpsg.Name);
                Print(client.FetchGeometriesBoundariesAndIds(client.BoundariesAndIdsFetchBbox, gps => { }));
            };
            wizard.DrawMarkings = client =>
            {
                client.MarkingsFetchPoint = new Point3d(v[4], v[5], 0);
                Print(client.FetchGeometriesMarks(client.MarkingsFetchPoint, gps => { }));
            };
            wizard.ShowWindow(wizard);
        }

        private static void Print(List<GeometryPacket> packets)
        {
            foreach (GeometryPacket gp in packets)
            {
                Console.WriteLine(gp.RenderSettings.Name + " " + gp.Geometry.GetType().Name + " " + string.Join(" ", gp.Xdata));
            }
        }
    }
}
