/*
 * Converts mdsUnitsLib parameters into Norms Parameter objects. The display name comes from a
 * chain of lookup tables. The type is guessed from keywords in the upper-cased internal name, or
 * else from whether the value looks numeric, and units come from the display name or a per-type
 * default. The tables are public static, so ParamProduct and ParamCadLib are shared by every call
 * and can be replaced or set to null, which the name lookup tolerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Gektor.Common5d.Norms;

using FenroNia.Common;

namespace FenroNia.Norms
{
    internal static class ParameterExtensions
    {
        /// <summary>
        /// A supplied type and units pair is used verbatim and skips both inference steps;
        /// otherwise Text parameters never get default units and keep whatever GetUnitsFromName
        /// returned.
        /// </summary>
        public static Parameter ToNormsParameter(this mdsUnitsLib.parameter par, (string type, string units)? paramTypeAndUnits = null)
        {
            var displayName = GetParameterDisplayName(par);
            string type;
            string units;

            if (paramTypeAndUnits.HasValue)
            {
                type = paramTypeAndUnits.Value.type;
                units = paramTypeAndUnits.Value.units;
            }
            else
            {
                type = GetNormsType(par);
                units = UnitUtils.GetUnitsFromName(displayName);

                if (string.IsNullOrEmpty(units) && type != "Text")
                {
                    units = GetDefaultUnitsForType(type, par.Name);
                }
            }

            return new Parameter { Name = displayName, Value = par.Value, Type = type, Unit = units };
        }

        /// <summary>
        /// The first hit wins: the common translator (exact, case-sensitive key), then the
        /// parameter's own comment, ParamProduct before ParamCadLib, the level table, and finally
        /// the raw name.
        /// </summary>
        public static string GetParameterDisplayName(this mdsUnitsLib.parameter par)
        {
            var name = par.Name;

            if (ParamCommonTranslator.ContainsKey(name))
            { return ParamCommonTranslator[name]; }

            if (!string.IsNullOrEmpty(par.Comment))
            { return par.Comment; }

            ParameterNanoDto dto = null;

            if ((ParamProduct?.TryGetValue(name, out dto) ?? false) || (ParamCadLib?.TryGetValue(name, out dto) ?? false))
            { return dto.Comment; }

            if (ParamAecLevel.TryGetValue(name, out var levelName))
            { return levelName; }

            return name;
        }

        /// <summary>
        /// Keyword groups are tested in order as substrings, so a name containing both HEIGHT and
        /// AREA is Length and SURFACE_AREA is Area. Level-table names count as Length except the
        /// two RELELEV ones, which fall through to Number or Text.
        /// </summary>
        public static string GetNormsType(this mdsUnitsLib.parameter par)
        {
            string type = null;
            var name = par.Name.ToUpperInvariant();

            if (CheckNameInKeyWords(name, KEYWORDS_LENGTH_TYPE))
            { type = "Length"; }
            else if (CheckNameInKeyWords(name, KEYWORDS_ANGLE_TYPE))
            { type = "Angle"; }
            else if (CheckNameInKeyWords(name, KEYWORDS_MASS_TYPE))
            { type = "Mass"; }
            else if (name.Contains(KEYWORD_AREA_TYPE))
            { type = "Area"; }
            else if (CheckNameInKeyWords(name, KEYWORDS_VOLUME_TYPE))
            { type = "Volume"; }
            else if (ParamAecLevel.ContainsKey(name) && !name.Contains("RELELEV"))
            { type = "Length"; }

            var isNumeric = IsNumeric(par.Value);

            if (string.IsNullOrEmpty(type))
            { type = isNumeric ? "Number" : "Text"; }

            return type;
        }

        private static string GetDefaultUnitsForType(string parType, string internalName)
        {
            switch (parType)
            {
                case "Length":
                    return "мм";
                case "Area":
                    // Only SURFACE_AREA defaults to square millimetres; every other area defaults
                    // to square metres.
                    return string.Equals(internalName, "SURFACE_AREA", StringComparison.InvariantCultureIgnoreCase) ? "мм2" : "м2";
                case "Volume":
                    return "м3";
                case "Mass":
                    return "кг";
                case "Angle":
                    return "";
                default:
                    return string.Empty;
            }
        }

        private static bool CheckNameInKeyWords(string name, IEnumerable<string> keyWords)
        {
            return keyWords.FirstOrDefault(keyword => name.Contains(keyword)) != null;
        }

        private static bool IsNumeric(string value)
        {
            // Accepts a leading digit, then digits or dots, then an optional comma and digits:
            // 12.5 and 1,25 match, while -3, .5 and 1,2,3 do not.
            return Regex.IsMatch(value, "^[0-9][\\.\\d]*(,\\d+)?$");
        }

        private static readonly List<string> KEYWORDS_LENGTH_TYPE = new List<string> { "LENGTH", "HEIGHT", "WIDTH", "THICKNESS", "PERIMETER", "RADIUS", "DIAMETER", "ITEMLEN", "GAP" };
        private static readonly List<string> KEYWORDS_ANGLE_TYPE = new List<string> { "ANGLE", "ROTATION" };
        private static readonly List<string> KEYWORDS_MASS_TYPE = new List<string> { "WEIGHT", "MASS" };
        private static readonly string KEYWORD_AREA_TYPE = "AREA";
        private static readonly List<string> KEYWORDS_VOLUME_TYPE = new List<string> { "VOLUME", "NETTOVOL", "FULLVOL" };

        /// <summary>
        /// These must stay above ParamAecLevel: static initializers run in textual order, and
        /// moving them below would add null keys and fail type initialization.
        /// </summary>
        public static string LEVEL_BASE_PARAM_NAME = "AEC_ELEMENT_RELELEV_BASE";
        public static string LEVEL_UP_PARAM_NAME = "AEC_ELEMENT_RELELEV_UP";

        public static Dictionary<string, ParameterNanoDto> ParamCadLib { get; set; } = new Dictionary<string, ParameterNanoDto>();

        public static Dictionary<string, ParameterNanoDto> ParamProduct { get; set; } = new Dictionary<string, ParameterNanoDto>();

        /// <summary>
        /// Keys are upper case, which GetNormsType needs because it looks up the upper-cased name,
        /// while GetParameterDisplayName uses the name as given.
        /// </summary>
        public static Dictionary<string, string> ParamAecLevel { get; } = new Dictionary<string, string>
        {
            { "AEC_ELEMENT_POS_Z", "Положение Z" },
            { LEVEL_BASE_PARAM_NAME, "Базовый уровень низа" },
            { LEVEL_UP_PARAM_NAME, "Базовый уровень верха" },
            { "AEC_ELEMENT_RELOFFSET_BASE", "Смещение от базового уровня низа" },
            { "AEC_ELEMENT_RELOFFSET_UP", "Смещение от базового уровня верха" }
        };

        public static Dictionary<string, string> ParamCommonTranslator = new Dictionary<string, string>
        {
            { "Length", "Длина" },
            { "Width", "Ширина" },
            { "Height", "Высота" },
            { "Thickness", "Толщина" },
            { "Volume", "Объём" }
        };
    }
}
