// Stand-in for the CAD host's drawing extensions Fvp.Base.Drawing.Extensions: only the members this project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using VidLibNet;

namespace Fvp.Base.Drawing.Extensions
{
    public class BoundingBox
    {
        public BoundingBox(double minX, double minY, double maxX, double maxY, string epsg)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
            Epsg = epsg;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public string Epsg { get; }

        /// <summary>Equal tiles covering the box, none larger than maxArea.</summary>
        public List<BoundingBox> Partition(double maxArea)
        {
            int n = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((MaxX - MinX) * (MaxY - MinY) / maxArea)));
            return Partition(n);
        }

        /// <summary>The four quarters of the box.</summary>
        public List<BoundingBox> Partition()
        {
            return Partition(2);
        }

        private List<BoundingBox> Partition(int n)
        {
            double w = (MaxX - MinX) / n, h = (MaxY - MinY) / n;
            List<BoundingBox> tiles = new List<BoundingBox>();
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    tiles.Add(new BoundingBox(MinX + i * w, MinY + j * h,
                        i == n - 1 ? MaxX : MinX + (i + 1) * w, j == n - 1 ? MaxY : MinY + (j + 1) * h, Epsg));
                }
            }
            return tiles;
        }

        /// <summary>The closed outline of the box.</summary>
        public PolyLine ToPolyline()
        {
            PolyLine outline = new PolyLine();
            outline.Append(new Point3d(MinX, MinY, 0));
            outline.Append(new Point3d(MaxX, MinY, 0));
            outline.Append(new Point3d(MaxX, MaxY, 0));
            outline.Append(new Point3d(MinX, MaxY, 0));
            outline.MakeClosed();
            return outline;
        }

        /// <summary>minX,minY,maxX,maxY,EPSG:nnnn in the invariant culture.</summary>
        public string ToStringWithEpsg()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}", MinX, MinY, MaxX, MaxY, Epsg);
        }
    }
}
