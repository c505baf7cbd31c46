/*
 * Fixed string names for records, elements, a parameter, an entity and an id key, declared once so
 * that every reference uses the same text.
 */
namespace FenroNia
{
    static class Constants
    {
        public const string NORMS_RECORD_NAME = "Valbevel_Norms5d";
        public const string CLASSIFY_RECORD_NAME = "5d_Classify";
        public const string NORMS_ELEMENT_NAME = "Сметные нормы";
        public const string USERPARAMS_ELEMENT_NAME = "Дополнительные параметры";
        public const string CLASSIFY_ELEMENT_NAME = "5D: Набор норм";
        public const string CLASSIFY_PARAMETER_INTERNAL_NAME = "5D_CLASSIFICATION";
        public const string PARAMETRIC_ENTITY_NAME = "Параметризация";
        public const string VALBEVEL_IFC_ID = "ValbevelIfcGuid";
    }
}
