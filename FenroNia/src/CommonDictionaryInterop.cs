using System;
using System.Collections.Generic;
using System.Linq;

namespace FenroNia
{
	/// <summary>
	/// Provides static functions for working with DBDictionary interop.
	/// </summary>
	internal class CommonDictionaryInterop
	{
		#region Dictionaries

		/// <summary>
		/// Gets a named dictionary in the dictionaries of a given document.
		/// </summary>
		/// <param name="doc">The document to get the dictionary from.</param>
		/// <param name="dictName">The name of the dictionary to get.</param>
		/// <param name="dict">The dictionary with input name if the method returns true; null otherwise.</param>
		/// <returns>true, if reading the dictionary completely succeeded; otherwise false.</returns>
		public static bool TryGetDocumentDictionary(dynamic doc, string dictName, out OdaX.AcadDictionary dict)
		{
			try
			{
				var docDicts = doc.Dictionaries as OdaX.AcadDictionaries;
				// The cast gives null when the entry exists but is not a dictionary, and the
				// method still returns true with a null out value.
				dict = docDicts.Item(dictName) as OdaX.AcadDictionary;
			}
			catch
			{
				dict = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Create a named dictionary in the dictionaries of a given document.
		/// </summary>
		/// <param name="doc">The document to create the dictionary at.</param>
		/// <param name="dictName">The name of the dictionary to create.</param>
		/// <param name="dict">The created dictionary if the method returns true; null otherwise.</param>
		/// <returns>true, if the dictionary creation succeeded; otherwise false.</returns>
		public static bool TryCreateDocumentDictionary(dynamic doc, string dictName, out OdaX.AcadDictionary dict)
		{
			try
			{
				var docDicts = doc.Dictionaries as OdaX.AcadDictionaries;
				dict = docDicts.Add(dictName);
			}
			catch
			{
				dict = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gets a named dictionary in the dictionaries of a given document or creates the dictionary in failure.
		/// </summary>
		/// <param name="doc">The document to get the dictionary from.</param>
		/// <param name="dictName">The name of the dictionary to get.</param>
		/// <param name="dict">The dictionary with input name if the method returns true; null otherwise.</param>
		/// <returns>true, if retrieving or creating the dictionary succeeded; otherwise false.</returns>
		public static bool TryGetOrCreateDocumentDictionary(dynamic doc, string dictName, out OdaX.AcadDictionary dict)
		{
			// Any failure of the lookup, not only a missing name, leads to a creation attempt
			// under the same name.
			if (!TryGetDocumentDictionary(doc, dictName, out dict))
			{
				return TryCreateDocumentDictionary(doc, dictName, out dict);
			}

			return true;
		}

		/// <summary>
		/// Gets the extension dictionary of a database resident object.
		/// </summary>
		/// <remarks>
		/// Attached object may not have a valid extension dictionary, in which case this function will return false.
		/// </remarks>
		/// <param name="obj">The object to get the dictionary from.</param>
		/// <param name="dict">The extension dictionary of the object if the method returns true; null otherwise.</param>
		/// <returns>true, if the object has and extension dictionary and the dictionary could be retrieved; otherwise false.</returns>
		public static bool TryGetObjectDictionary(OdaX.AcadObject obj, out OdaX.AcadDictionary dict)
		{
			dict = null;

			try
			{
				// Without this check a missing extension dictionary would be created by
				// GetExtensionDictionary, which this read-only method must not do.
				if (obj.HasExtensionDictionary)
				{
					dict = obj.GetExtensionDictionary();
				}
			}
			catch
			{
				return false;
			}

			return dict != null;
		}

		/// <summary>
		/// Gets or creates an extension dictionary for a database resident object.
		/// </summary>
		/// <remarks>
		/// If the extension dictionary does not exist, it will be created.
		/// </remarks>
		/// <param name="obj">The object to get the dictionary from.</param>
		/// <param name="dict">The extension dictionary of the object if the method returns true; null otherwise.</param>
		/// <returns>true, if the dictionary could be retrieved; otherwise false.</returns>
		public static bool TryGetOrCreateObjectDictionary(OdaX.AcadObject obj, out OdaX.AcadDictionary dict)
		{
			try
			{
				// Called without checking HasExtensionDictionary, so the extension dictionary is
				// created when the object has none.
				dict = obj.GetExtensionDictionary();
			}
			catch
			{
				dict = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Deletes a named dictionary in the dictionaries of a given document.
		/// </summary>
		/// <param name="doc">The document to delete the dictionary at.</param>
		/// <param name="dictName">The name of the dictionary to delete.</param>
		/// <returns>true, if the dictionary deletion succeeded; otherwise false.</returns>
		public static bool TryDeleteDocumentDictionary(dynamic doc, string dictName)
		{
			// Returns false both when the dictionary is missing and when deleting it fails.
			return TryGetDocumentDictionary(doc, dictName, out OdaX.AcadDictionary dict) && TryDeleteDictionary(dict);
		}

		/// <summary>
		/// Deletes a dictionary.
		/// </summary>
		/// <param name="dict">The dictionary to delete.</param>
		/// <returns>true, if the dictionary deletion succeeded; otherwise false.</returns>
		public static bool TryDeleteDictionary(OdaX.AcadDictionary dict)
		{
			try
			{
				dict.Delete();
			}
			catch
			{
				return false;
			}

			return true;
		}

		#endregion

		#region XRecords

		/// <summary>
		/// Gets an XRecord in a dictionary by its name.
		/// </summary>
		/// <param name="dict">The dictionary to get record from.</param>
		/// <param name="recordName">The name of the record to get.</param>
		/// <param name="record">The XRecord of input name if the method returns true; null otherwise.</param>
		/// <returns>true, if the record is found in the dictionary; otherwise false.</returns>
		public static bool TryGetXRecord(OdaX.AcadDictionary dict, string recordName, out OdaX.AcadXRecord record)
		{
			try
			{
				// The cast gives null when the named entry is not an XRecord, and the method still
				// returns true with a null out value, so callers relying on true must not assume a
				// usable record.
				record = dict.Item(recordName) as OdaX.AcadXRecord;
			}
			catch
			{
				record = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gets an XRecord in a dictionary by its index.
		/// </summary>
		/// <param name="dict">The dictionary to get record from.</param>
		/// <param name="recordIndex">The index of the record to get.</param>
		/// <param name="record">The XRecord of input index if the method returns true; null otherwise.</param>
		/// <returns>true, if the record is found in the dictionary; otherwise false.</returns>
		public static bool TryGetXRecord(OdaX.AcadDictionary dict, int recordIndex, out OdaX.AcadXRecord record)
		{
			try
			{
				record = dict.Item(recordIndex) as OdaX.AcadXRecord;
			}
			catch
			{
				record = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Creates an XRecord in a dictionary by its name.
		/// </summary>
		/// <param name="dict">The dictionary to create record to.</param>
		/// <param name="recordName">The name of the record to create.</param>
		/// <param name="record">The created XRecord in <paramref name="dict"/> if the method returns true; null otherwise.</param>
		/// <returns>true, if the record is successfully created in the dictionary; otherwise false.</returns>
		public static bool TryCreateXRecord(OdaX.AcadDictionary dict, string recordName, out OdaX.AcadXRecord record)
		{
			try
			{
				record = dict.AddXRecord(recordName);
			}
			catch
			{
				record = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Gets an XRecord in a dictionary by its name or creates it in failure.
		/// </summary>
		/// <param name="dict">The dictionary to get record from.</param>
		/// <param name="recordName">The name of the record to get.</param>
		/// <param name="record">The XRecord of input name if the method returns true; null otherwise.</param>
		/// <returns>true, if the record is found in the dictionary; otherwise false.</returns>
		public static bool TryGetOrCreateXRecord(OdaX.AcadDictionary dict, string recordName, out OdaX.AcadXRecord record)
		{
			// The create step runs only when the lookup throws; a name that resolves to a
			// non-XRecord entry returns true with a null record.
			return TryGetXRecord(dict, recordName, out record) || TryCreateXRecord(dict, recordName, out record);
		}

		/// <summary>
		/// Deletes an XRecord in a dictionary by its name.
		/// </summary>
		/// <param name="dict">The dictionary containing the record.</param>
		/// <param name="recordName">The name of the record to get.</param>
		/// <returns>true, if the record is found in the dictionary and successfully deleted; otherwise false.</returns>
		public static bool TryDeleteXRecord(OdaX.AcadDictionary dict, string recordName)
		{
			// Returns false both when the record is missing and when deleting it fails.
			return TryGetXRecord(dict, recordName, out var record) && TryDeleteXRecord(record);
		}

		/// <summary>
		/// Deletes an XRecord in a dictionary by its instance.
		/// </summary>
		/// <param name="record">The record to delete.</param>
		/// <returns>true, if the record is deleted successfully; otherwise false.</returns>
		public static bool TryDeleteXRecord(OdaX.AcadXRecord record)
		{
			try
			{
				record.Delete();
			}
			catch
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Sets XRecord data to the record. 
		/// </summary>
		/// <param name="record">The record to set data to.</param>
		/// <param name="dataType">The synopsis of identifying a type of <paramref name="dataValue"/> value.</param>
		/// <param name="dataValue">The data to set.</param>
		/// <returns>true, if <paramref name="dataValue"/> is set successfully to the record; null if an error occurred.</returns>
		public static bool? SetXRecordData(OdaX.AcadXRecord record, RecType dataType, object dataValue)
		{
			var result = false;

			try
			{
				var dataTypeShort = (short) dataType;
				// The type and value arrays are parallel: the value at index i belongs to the type
				// code at index i, and both are written back together.
				record.GetXRecordData(out dynamic currentDataType, out dynamic currentDataValue);

				// GetXRecordData yields null type and value arrays for a record that holds no
				// data, so the pair is built from scratch here instead of being indexed.
				if (currentDataType == null) // record is empty
				{
					currentDataType = new[] {dataTypeShort};
					currentDataValue = new[] {dataValue};

					record.SetXRecordData(currentDataType, currentDataValue);

					return true;
				}

				// Only the first entry with the requested type code is replaced; later entries
				// with the same code keep their old values.
				for (var i = 0; i < currentDataType.Length; i++)
				{
					if (currentDataType[i] == dataTypeShort)
					{
						currentDataValue[i] = dataValue;
						result = true;

						break;
					}
				}

				if (result)
				{
					record.SetXRecordData(currentDataType, currentDataValue);
				}
				else // setting new values anyway
				{
					// No entry of this type exists yet, so the pair is appended at the end and the
					// existing type and value entries keep their order and positions.
					var pureDataType = new List<short>(currentDataType) {dataTypeShort};
					var pureDataValue = new List<dynamic>(currentDataValue) {dataValue};

					record.SetXRecordData(pureDataType.ToArray(), pureDataValue.ToArray());

					result = true;
				}
			}
			catch
			{
				// Null is kept apart from false so callers can tell a failed COM call from a value
				// that was not written.
				return null;
			}

			return result;
		}

		/// <summary>
		/// Tries to get stored data from an XRecord of specific data type.
		/// </summary>
		/// <param name="record">The XRecord to get data from.</param>
		/// <param name="dataType">The synopsis of data type to retrieve data for.</param>
		/// <param name="dataValue">The data or null, if function fail.</param>
		/// <returns>true, if retrieving data was successful; false if there is XRecord instance is valid, but requested data type is not defined; otherwise null.</returns>
		public static bool? TryGetXRecordData(OdaX.AcadXRecord record, RecType dataType, out object dataValue)
		{
			dataValue = null;

			try
			{
				record.GetXRecordData(out dynamic currentDataType, out dynamic currentDataValue);
				if (currentDataType != null)
				{
					for (var i = 0; i < currentDataType.Length; i++)
					{
						// The lookup goes by type code only, so with several entries of one type
						// only the first is returned.
						if (currentDataType[i] == (short)dataType)
						{
							dataValue = currentDataValue[i];

							break;
						}
					}
				}
			}
			catch
			{
				return null;
			}

			// A stored entry whose value is null reads the same as a missing type and yields
			// false.
			return dataValue != null;
		}
		#endregion XRecords

		#region Commons

		/// <summary>
		/// Tries to write handles to an XRecord of a dictionary.
		/// </summary>
		/// <param name="doc">The document to the document dictionary to write to.</param>
		/// <param name="dictName">The name of the dictionary to get.</param>
		/// <param name="recordName">The name of the record to write to.</param>
		/// <param name="handles">The handles to write to the record.</param>
		/// <returns>true, if the handles are successfully written; otherwise false.</returns>
		public static bool WriteHandlesInDict(dynamic doc, string dictName, string recordName, HashSet<string> handles)
		{
			// Handles are written only into an existing document dictionary; it is never created
			// here.
			if (TryGetDocumentDictionary(doc, dictName, out OdaX.AcadDictionary dict))
			{
				if (WriteHandlesInDict(dict, recordName, handles))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Tries to get all handles written in an XRecord of a dictionary.
		/// </summary>
		/// <param name="doc">The document to the document dictionary to read from.</param>
		/// <param name="dictName">The name of the dictionary to get.</param>
		/// <param name="recordName">The name of the record to read from.</param>
		/// <returns>A list of handles written in the dictionary under <paramref name="recordName"/> or an empty list if the collecting failed.</returns>
		public static HashSet<string> GetHandlesFromDict(dynamic doc, string dictName, string recordName)
		{
			if (TryGetDocumentDictionary(doc, dictName, out OdaX.AcadDictionary dict))
			{
				return GetHandlesFromDict(dict, recordName);
			}
			// A missing dictionary and a missing record both yield an empty set, never null.
			return new HashSet<string>();
		}

		internal static bool WriteHandlesInDict(OdaX.AcadDictionary dict, string recordName, HashSet<string> handles)
		{
			bool? result = default;
			// An existing record is reused, so only the Handle entry is replaced and other typed
			// entries in the record survive.
			if (TryGetOrCreateXRecord(dict, recordName, out var record))
			{
				// Handles are joined with '@', so a handle containing '@' would be split into two
				// when read back. An empty set is stored as an empty string.
				var handlesString = string.Join("@", handles);
				result = SetXRecordData(record, RecType.Handle, handlesString);
			}

			// A failed get-or-create leaves result at its default null, which is reported as false
			// like a write error.
			return result ?? false;
		}

		internal static HashSet<string> GetHandlesFromDict(OdaX.AcadDictionary dict, string recordName)
		{
			if (TryGetXRecord(dict, recordName, out var record))
			{
				// Only an explicit true counts; both false (type absent) and null (read error)
				// fall through to the empty set.
				if (TryGetXRecordData(record, RecType.Handle, out var val) == true)
				{
					if (val is string valStr)
					{
						// Empty entries are dropped, so a record written from an empty set reads
						// back as an empty set. Duplicates collapse into the set.
						return valStr.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries).ToHashSet();
					}
				}
			}

			return new HashSet<string>();
		}

		internal static string GetNormsRecordName(int elementId)
		{
			var result = "Gektor_Norms5d";
			// Zero and negative ids give the bare prefix, so they all share one record name, e.g.
			// 0 -> "Gektor_Norms5d", 12 -> "Gektor_Norms5d_12".
			if (elementId > 0)
			{
				result += $"_{elementId}";
			}

			return result;
		}

		internal static string GetNormsRecordName(string[] splitId)
		{
			var result = "Gektor_Norms5d";
			// An empty array gives the bare prefix; e.g. {"3","7"} -> "Gektor_Norms5d_3_7".
			if (splitId.Length > 0)
			{
				result += '_' + string.Join("_", splitId);
			}

			return result;
		}

		#endregion Commons
	}
}
