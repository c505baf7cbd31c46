/*
 * Keeps per-document 5D estimate data as XML text in string records inside one named document
 * dictionary, reached through CommonDictionaryInterop. Two records are used here: one holds a
 * NormsMetaData object and one holds the list of specifications chosen for export. Each accessor
 * first gets or creates the dictionary, then gets or creates the record, and only then reads or
 * writes its string. The four helpers at the end convert between objects and XML with
 * XmlSerializer; on any exception they log it and return null. GetOrCreateDocumentMetadata throws
 * when a step fails, while the other accessors return false or an empty list.
 */
using Gektor.Common5d.Norms;
using FenroNia.Specifications;
using OdaX;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace FenroNia.Norms
{
    public static class Metadata5dInterop
    {
        /// <summary>
        /// Every record below is looked up under this dictionary name, so renaming it would leave
        /// data already saved in documents unreachable.
        /// </summary>
        public const string NORMS_DICTIONARY_NAME = "5D Смета — Сметные нормы";
        public const string DOCUMENT_METADATA_RECORD_NAME = "DocumentMetadata5d";
        public const string NORMS_CASH_RECORD_NAME = "5dNormsCash";
        public const string NORMS_NEWLY_ADDED_RECORD_NAME = "5dNormsNewlyAddedCash";
        public const string NORMS_DELETED_RECORD_NAME = "5dNormsDeletedCash";
        public const string NORMS_SCHEDULES_EXPORT_RECORD_NAME = "5dNormsSchedules";
        /// <summary>
        /// Replaces the whole stored metadata string. It returns true only when SetXRecordData
        /// reports true, and a null result maps to false through GetValueOrDefault.
        /// </summary>
        public static bool SaveMetadata(object doc, NormsMetaData metaData)
        {
            try
            {
                // The && chain short-circuits, so the record is created only once the dictionary
                // exists.
                if (CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(doc, NORMS_DICTIONARY_NAME, out var norms)
                    && CommonDictionaryInterop.TryGetOrCreateXRecord(norms, DOCUMENT_METADATA_RECORD_NAME, out var xrecord))
                {
                    var data = Metadata5dToString(metaData);
                    return CommonDictionaryInterop.SetXRecordData(xrecord, RecType.String, data).GetValueOrDefault();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Ошибка сохранения 5D-метаданных");
            }

            return false;
        }
        /// <summary>
        /// Reading has a side effect: the dictionary and an empty record are created in the
        /// document if they are absent.
        /// </summary>
        public static List<SpecificationInfo> GetSpecsForExport(object doc)
        {

            if (CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(doc, NORMS_DICTIONARY_NAME, out var norms)
                && CommonDictionaryInterop.TryGetOrCreateXRecord(norms, NORMS_SCHEDULES_EXPORT_RECORD_NAME, out var xrecord)
                && CommonDictionaryInterop.TryGetXRecordData(xrecord, RecType.String, out var metaData) == true
                && metaData is string str)
            {
                // StringToSpecInfos returns null both for bad XML and for a missing Specs element,
                // so the ?? keeps the result non-null.
                return StringToSpecInfos(str) ?? new List<SpecificationInfo>();
            }
            // With no stored string, bad XML or a missing Specs element the caller gets an empty
            // list.
            return new List<SpecificationInfo>();
        }

        /// <summary>
        /// Overwrites the stored list as a whole. It has no try/catch, so exceptions from the
        /// dictionary calls reach the caller, unlike SaveMetadata.
        /// </summary>
        public static bool SetSpecsForExport(object doc, List<SpecificationInfo> specInfos)
        {

            if (CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(doc, NORMS_DICTIONARY_NAME, out var norms)
                && CommonDictionaryInterop.TryGetOrCreateXRecord(norms, NORMS_SCHEDULES_EXPORT_RECORD_NAME, out var xrecord))
            {
                var data = SpecInfosToString(specInfos);
                return CommonDictionaryInterop.SetXRecordData(xrecord, RecType.String, data).GetValueOrDefault();
            }
            return false;
        }
        public static NormsMetaData GetOrCreateDocumentMetadata(object doc)
        {
            // Failures throw rather than return null, so any value that comes back is a usable
            // object.
            if (!CommonDictionaryInterop.TryGetOrCreateDocumentDictionary(doc, NORMS_DICTIONARY_NAME, out var norms))
                throw new Exception("Не удалось создать словарь сметных норм");

            if (!CommonDictionaryInterop.TryGetOrCreateXRecord(norms, DOCUMENT_METADATA_RECORD_NAME, out var record))
                throw new Exception("Не удалось получить запись 5D метаданных документа");


            // The "== true" test treats a null result from TryGetXRecordData as failure, and the
            // type check sends non-string data to the create branch, as does a stored string that
            // fails to deserialize.
            if (CommonDictionaryInterop.TryGetXRecordData(record, RecType.String, out var metaData) == true && metaData is string str
                && StringToMetadata5d(str) is NormsMetaData stored)
            {
                return stored;
            }
            else
            {
                // Runs only when the record is absent or holds no readable string: a new document
                // gets a fresh GUID as its ID, and that ID is written back so later reads return the
                // same one.
                var data = new NormsMetaData { DocumentId = Guid.NewGuid().ToString() };
                var metadataString = Metadata5dToString(data);
                // The != true test counts a null result as failure, the same as false.
                if (CommonDictionaryInterop.SetXRecordData(record, RecType.String, metadataString) != true)
                    throw new Exception("Не удалось создать запись 5D метаданных документа");

                return data;
            }
        }

        public static NormsMetaData StringToMetadata5d(string metaData)
        {
            try
            {
                // A new serializer is built on each call, and nothing is cached between calls.
                var xmlSerializer = new XmlSerializer(typeof(NormsMetaData));

                using (TextReader reader = new StringReader(metaData))
                {
                    // A null input makes the StringReader constructor throw, and that exception is
                    // caught below, so the method returns null.
                    return xmlSerializer.Deserialize(reader) as NormsMetaData;
                }
            }
            catch (Exception ex)
            { 
                Log.Error(ex, "Ошибка при сериализации элемента");
                return null;
            }
        }
        /// <summary>
        /// The XML this returns is the format StringToMetadata5d reads back, so the two must keep
        /// using the same type.
        /// </summary>
        public static string Metadata5dToString(NormsMetaData metaData)
        {
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(NormsMetaData));
                using (var wr = new StringWriter())
                {
                    xmlSerializer.Serialize(wr, metaData);
                    return wr.ToString();
                }
            }
            catch (Exception ex)
            { 
                Log.Error(ex, "Ошибка при сериализации элемента");
                return null; 
            }
        }
        public static List<SpecificationInfo> StringToSpecInfos(string specString)
        {
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(SpecificationInfos));

                using (TextReader reader = new StringReader(specString))
                {
                    // The ?. turns a deserialized wrapper with no Specs into null rather than an
                    // exception.
                    return (xmlSerializer.Deserialize(reader) as SpecificationInfos)?.Specs;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при сериализации элемента");
                return null;
            }
        }
        public static string SpecInfosToString(List<SpecificationInfo> specInfos)
        {
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(SpecificationInfos));
                using (var wr = new StringWriter())
                {
                    // The list is wrapped in SpecificationInfos so the stored root element matches
                    // what StringToSpecInfos expects on the way back.
                    xmlSerializer.Serialize(wr, new SpecificationInfos { Specs = specInfos });
                    return wr.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка при сериализации спецификаций");
                return null;
            }
        }

    }
}
