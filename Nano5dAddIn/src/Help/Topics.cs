/*
 * Holds six public static int values under topic-style names; they are not readonly, so any caller
 * can reassign them at run time.
 */
namespace Nano5dAddIn.Help
{
    public static class Topics
    {
        public static int Hlp_Plugin_nanoCAD = 292;
        public static int Hlp_PluginNanoCAD_Norms = 294;
        public static int Hlp_PluginNanoCAD_Pok = 297;
        public static int Hlp_PluginNanoCAD_Selection = 295;
        public static int Hlp_PluginNanoCAD_Service = 298;
        public static int Hlp_PluginNanoCAD_Specif = 296;
    }
}
