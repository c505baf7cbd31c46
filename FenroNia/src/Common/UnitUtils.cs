/*
 * Derives a unit kind for a parameter from its display name. GetUnitsFromName takes the unit off
 * the end of a name such as "Length, мм", and ConvertStringToUnitType maps that unit to one of the
 * type names declared here. When the two are chained, the trimming in the first is what lets the
 * exact-match switch in the second succeed.
 */
using System.Linq;

namespace FenroNia.Common
{
    static class UnitUtils
    {
        public const string LENGTH_TYPE = "Length";
        public const string AREA_TYPE = "Area";
        public const string VOLUME_TYPE = "Volume";
        public const string ANGLE_TYPE = "Angle";
        public const string MASS_TYPE = "Mass";
        public const string TEXT_TYPE = "Text";
        public const string NUMBER_TYPE = "Number";
        public const string BOOLEAN_TYPE = "YesNo";

        public const string LENGTH_DEFAULT_UNIT = "мм";
        public const string AREA_DEFAULT_UNIT = "м2";
        public const string VOLUME_DEFAULT_UNIT = "м3";
        public const string MASS_DEFAULT_UNIT = "кг";
        public const string ANGLE_DEFAULT_UNIT = "";

        /// <summary>
        /// The text after the last comma wins, so "a, b, c" gives "c"; a name with no comma, or a
        /// null name, gives an empty string.
        /// </summary>
        public static string GetUnitsFromName(string displayName)
        {
            if (displayName is null) return string.Empty; 
            var parts = displayName.Split(',');
            if (parts.Length > 1) return parts.Last().Trim();
            return string.Empty;
        }

        public static string ConvertStringToUnitType(string unitString)
        {
            // Any other non-blank string falls to Number, even one with stray spaces, because the
            // switch matches exactly.
            if (string.IsNullOrWhiteSpace(unitString)) return TEXT_TYPE;
            switch (unitString)
            {
                case "м":
                case "см":
                case LENGTH_DEFAULT_UNIT:
                    return LENGTH_TYPE;
                case AREA_DEFAULT_UNIT:
                case "см2":
                case "мм2":
                    return AREA_TYPE;
                case VOLUME_DEFAULT_UNIT:
                case "см3":
                case "мм3":
                    return VOLUME_TYPE;
                case "т":
                case MASS_DEFAULT_UNIT:
                    return MASS_TYPE;
                default:
                    return NUMBER_TYPE;
            }
        }
    }
}
