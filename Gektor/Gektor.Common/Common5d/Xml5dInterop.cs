using System;
using System.IO;
using System.Xml.Serialization;
using Gektor.Common5d.Costs;
using Gektor.Common5d.Norms;
using Serilog;

namespace Gektor.Common5d
{
    /// <summary>
    /// Reads and writes the files exchanged with the estimating program: plain XmlSerializer
    /// documents of the types they carry.
    /// </summary>
    public static class Xml5dInterop
    {
        /// <summary>
        /// The costs file: a "Constructions" root; null when the file can't be read as one.
        /// </summary>
        public static Constructions LoadCosts(string path)
        {
            return Load<Constructions>(path);
        }

        /// <summary>
        /// The 5D document: a "Document" root; null when the file can't be read as one.
        /// </summary>
        public static Document LoadDocument(string path)
        {
            return Load<Document>(path);
        }

        /// <summary>
        /// Writes the 5D document; false when the file can't be written.
        /// </summary>
        public static bool SaveDocument(string path, Document document)
        {
            return Save(path, document);
        }

        /// <summary>
        /// Writes the value as an XmlSerializer document, creating the file's folder; false when the
        /// file can't be written.
        /// </summary>
        internal static bool Save<T>(string path, T value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                using (var stream = File.Create(path))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, value);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка записи файла {Path}", path);
                return false;
            }
        }

        internal static T Load<T>(string path) where T : class
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return new XmlSerializer(typeof(T)).Deserialize(stream) as T;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка чтения файла {Path}", path);
                return null;
            }
        }
    }
}
