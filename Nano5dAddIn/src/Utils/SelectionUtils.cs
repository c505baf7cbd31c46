/*
 * Moves object selections in the active drawing to and from lists of hexadecimal handle strings.
 * GetCurrentSelectionHandles reads the implied (pre-picked) selection as handles.
 * SelectEntitiesFromFile reads handles from a text file through GetHandlesFromFile, then passes
 * them to SelectEntitiesByHandles. That method resolves each handle with HandleToObjectId and sets
 * the implied selection. Every call works on whichever document is active at that moment.
 */
using Teigha.DatabaseServices;
using HostMgd.ApplicationServices;
using HostMgd.EditorInput;
using Serilog;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace Nano5dAddIn.Utils
{
    public static class SelectionUtils
    {
        /// <summary>
        /// Returns an empty list when nothing is pre-selected or the prompt status is not OK.
        /// Handle.ToString gives the hex form that HandleToObjectId parses back.
        /// </summary>
        public static List<string> GetCurrentSelectionHandles()
        {
            var selectionSet = Application.DocumentManager.MdiActiveDocument.Editor.SelectImplied();
            if (selectionSet.Status == PromptStatus.OK)
            {
                return selectionSet.Value.GetObjectIds().Select(id => id.Handle.ToString()).ToList();
            }
            return new List<string>();
        }

        public static bool SelectEntitiesByHandles(IEnumerable<string> handles)
        {
            try
            {
                // This query is lazy. Any and ToArray each run it, so each handle is resolved
                // twice. Ids equal to ObjectId.Null are dropped, and a non-hex string makes
                // Convert throw, which is logged and yields false.
                var objIds = handles.Select(h => HandleToObjectId(h)).Where(id => id != ObjectId.Null);
                // If no handle resolves, the current selection is left unchanged and false is
                // returned.
                if(objIds.Any())
                {
                    Application.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(objIds.ToArray());
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка выбора элементов");
            }
            return false;
        }

        public static bool SelectEntitiesFromFile(string fileIdsPath)
        {
            var handles = GetHandlesFromFile(fileIdsPath);
            // The && short-circuits, so an empty or unreadable file returns false without touching
            // the selection.
            return handles.Any() && SelectEntitiesByHandles(handles);
        }

        /// <summary>
        /// Each line is read up to the first '#' and trimmed, so " 2F0 #wall" gives "2F0". Only
        /// text that parses as a hexadecimal long is kept. A read error is logged, and the handles
        /// gathered so far are returned.
        /// </summary>
        public static List<string> GetHandlesFromFile(string fileIdsPath)
        {
            List<string> list = new List<string>();

            try
            {
                // Encoding.Default uses the system's default encoding.
                using (StreamReader streamReader = new StreamReader(fileIdsPath, Encoding.Default))
                {
                    string line;
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        string text = line.Split(new char[] { '#' }).First().Trim();
                        if (long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
                        {
                            list.Add(text);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка получения элементов из файла");
            }
            return list;
        }

        public static ObjectId HandleToObjectId(string hndl)
        {
            // Parses base 16, so "2F0" becomes 752. Text that is not hex, or is out of range,
            // throws here.
            var hndlAsLong = Convert.ToInt64(hndl, 16);
            var handle = new Handle(hndlAsLong);
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            // Passing false for createIfNotFound keeps an unknown handle from creating a new id.
            return db.GetObjectId(false, handle, 0);
        }
    }
}
