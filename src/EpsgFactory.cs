/*
 * Turns a coordinate reference system code string into an Epsg object whose description and
 * axis-swap flag come from two lookup switches keyed on the same set of exact strings. Create is
 * the entry point and calls both lookups with the same name, so the two switches must be kept in
 * step whenever a code is added.
 */
using Cyvovo.Beldalio.KuntaGml.MmlWfs;

namespace Cyvovo.Beldalio.KuntaGml.MmlWfs
{
    public static class EpsgFactory
    {
        /// <summary>
        /// The name is stored unchanged, and a null or unlisted name still produces an object, with
        /// an empty description and SwitchXy set to true.
        /// </summary>
        public static Epsg Create(string name)
        {
            return new Epsg()
            {
                Name = name,
                Description = GetDescription(name),
                SwitchXy = GetSwitchXy(name)
            };
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "epsg:3067" or a code with surrounding spaces
        /// falls through to the default case.
        /// </summary>
        public static string GetDescription(string name)
        {
            switch (name)
            {
                case "EPSG:3067":
                    return "ETRS89 / ETRS-TM35(E,N)";
                case "EPSG:3046":
                    return "ETRS89 / ETRS-TM34(N,E)";
                case "EPSG:3047":
                    return "ETRS89 / ETRS-TM35(N,E)";
                case "EPSG:3048":
                    return "ETRS89 / ETRS-TM36(N,E)";
                case "EPSG:3873":
                    return "ETRS89 / ETRS-GK19";
                case "EPSG:3874":
                    return "ETRS89 / ETRS-GK20";
                case "EPSG:3875":
                    return "ETRS89 / ETRS-GK21";
                case "EPSG:3876":
                    return "ETRS89 / ETRS-GK22";
                case "EPSG:3877":
                    return "ETRS89 / ETRS-GK23";
                case "EPSG:3878":
                    return "ETRS89 / ETRS-GK24";
                case "EPSG:3879":
                    return "ETRS89 / ETRS-GK25";
                case "EPSG:3880":
                    return "ETRS89 / ETRS-GK26";
                case "EPSG:3881":
                    return "ETRS89 / ETRS-GK27";
                case "EPSG:3882":
                    return "ETRS89 / ETRS-GK28";
                case "EPSG:3883":
                    return "ETRS89 / ETRS-GK29";
                case "EPSG:3884":
                    return "ETRS89 / ETRS-GK30";
                case "EPSG:3885":
                    return "ETRS89 / ETRS-GK31";
                case "EPSG:4258":
                    return "ETRS89 Lat-Long";
                // Any unlisted name, including null, yields an empty string rather than an
                // exception.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns false only for EPSG:3067, the one code whose description lists its axes as
        /// (E,N); every other listed code reads (N,E) or is a GK or lat-long system, and returns
        /// true.
        /// </summary>
        public static bool GetSwitchXy(string name)
        {
            switch (name)
            {
                case "EPSG:3067":
                    return false;
                case "EPSG:3046":
                    return true;
                case "EPSG:3047":
                    return true;
                case "EPSG:3048":
                    return true;
                case "EPSG:3873":
                    return true;
                case "EPSG:3874":
                    return true;
                case "EPSG:3875":
                    return true;
                case "EPSG:3876":
                    return true;
                case "EPSG:3877":
                    return true;
                case "EPSG:3878":
                    return true;
                case "EPSG:3879":
                    return true;
                case "EPSG:3880":
                    return true;
                case "EPSG:3881":
                    return true;
                case "EPSG:3882":
                    return true;
                case "EPSG:3883":
                    return true;
                case "EPSG:3884":
                    return true;
                case "EPSG:3885":
                    return true;
                case "EPSG:4258":
                    return true;
                // Unlisted names, including null, get true, the same answer as most listed codes.
                default:
                    return true;
            }
        }
    }
}
