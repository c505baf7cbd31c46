/*
 * Wraps a norms Element as a display item built from its id, category name and type name. The id
 * may carry a suffix after '#', and Handle returns only the part before it.
 */
using Gektor.Common;
using Gektor.Common5d.Norms;
using System.Linq;

namespace Nano5dAddIn.ViewModels
{
    public class WarningElement
    {
        public WarningElement(Element normsElement)
        {
            UniqueId = normsElement.Id;
            var cat = normsElement.CategoryName;
            var type = normsElement.TypeName;
            // A category equal to the type is shown only once. Category Wall with type Basic gives
            // "Wall: Basic", and both null give an empty string.
            Name = string.Equals(cat, type)
                ? (type ?? string.Empty)
                : $"{cat}: {type}";
        }
        
        public string UniqueId { get; }

        public string Name { get; private set; }

        public string Description => $"{Name}: {UniqueId}";

        public string Handle => GetHandle(UniqueId);

        private static string GetHandle(string fullId)
        {
            var (handle, _) = GetSplitId(fullId);
            return handle;
        }
        
        private static (string handle, string subId) GetSplitId(string id)
        {
            // Null, empty or blank ids are returned unchanged as both parts, so Handle can be
            // null.
            if (string.IsNullOrWhiteSpace(id))
                return (id, id);

            // "A1#7" gives handle "A1" and subId "7". "A1#2#7" keeps only the first and last
            // parts. An id with no '#' gets an empty subId.
            var parts = id.Split('#');
            var handle = parts.First();
            var subId = parts.Length > 1
                ? parts.Last()
                : string.Empty;
            return (handle, subId);
        }
    }
}
