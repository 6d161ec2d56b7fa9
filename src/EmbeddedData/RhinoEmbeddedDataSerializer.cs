/*
 * Moves the add-in's data between a model archive and memory. ReadFromDocument gathers every
 * dictionary in the archive by name. It hands each configuration's unscoped and scoped
 * dictionaries to CopyFromArchiveToMemory, which rejoins the chunks into whole strings and calls
 * Init on the selected store. Dictionaries that no configuration claims are kept in UnknownData.
 * WriteToDocument works the other way: CopyFromMemoryToArchive cuts each stored string into chunks
 * of at most ChunkSize characters, split by whether the identifier has a scope, and the unknown
 * dictionaries are written back after them.
 */
using Eltador.Cad.EmbeddedData;
using Eltador.Rhino.Plugin.Documents;
using Microsoft.Extensions.Logging;
using Rhino.Collections;
using Rhino.FileIO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eltador.Rhino.Plugin.EmbeddedData
{
    public class RhinoEmbeddedDataSerializer
    {
        /// <summary>
        /// Maximum characters per chunk. For example, a 40,000,000-character string becomes chunks
        /// 0, 1 and 2 of 16777214, 16777214 and 6445572 characters.
        /// </summary>
        public const int ChunkSize = 16777214;
        private readonly RhinoDocument _parent;
        /// <summary>
        /// Each configuration names a pair of archive dictionaries and has a Selector that picks
        /// its store out of the document's EmbeddedData.
        /// </summary>
        private readonly EmbeddedDataObjectConfiguration[] _configurations;
        private readonly ILogger _logger;

        public RhinoEmbeddedDataSerializer(RhinoDocument parent, EmbeddedDataObjectConfiguration[] configurations, ILogger logger)
        {
            _configurations = configurations;
            _parent = parent;
            _logger = logger;
        }

        public void ReadFromDocument(BinaryArchiveReader archive)
        {
            try
            {
                Dictionary<string, ArchivableDictionary> lookup = new();
                // Reads dictionaries until the archive ends; if two share a name, the later one
                // replaces the earlier one in the lookup.
                while (!archive.AtEnd())
                {
                    var dict = archive.ReadDictionary();
                    lookup[dict.Name] = dict;
                }

                foreach (var configuration in _configurations)
                {
                    if (lookup.TryGetValue(configuration.StorageName, out var dict))
                    {
                        // Claimed dictionaries are removed so that only unrecognised ones remain
                        // for UnknownData.
                        lookup.Remove(configuration.StorageName);
                    }
                    if (lookup.TryGetValue(configuration.StorageWithScopeName, out var dictWithScopes))
                    {
                        lookup.Remove(configuration.StorageWithScopeName);
                    }

                    // When neither dictionary is present the store is not initialised, so its
                    // in-memory content stays as it was.
                    if (dict is not null || dictWithScopes is not null)
                    {
                        CopyFromArchiveToMemory(configuration.Selector(_parent.EmbeddedData), dict, dictWithScopes);
                    }
                }

                // Copy remaining items to UnknownData to preserve them for when data is dumped into document again:
                _parent.EmbeddedData.UnknownData.AddRange(lookup.Values);
            }
            catch (BinaryArchiveException ba)
            {
                // Errors are logged, not rethrown. Configurations handled before the failure keep
                // their data, and no dictionaries are added to UnknownData.
                _logger.LogException(ba, "Failed to read embedded data from archive.", LogLevel.Error);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }
        }

        public void WriteToDocument(BinaryArchiveWriter archive)
        {
            try
            {
                // Both dictionaries are written for every configuration, even when empty, so each
                // name pair appears in the archive.
                foreach (var configuration in _configurations)
                {
                    var embeddedData = configuration.Selector(_parent.EmbeddedData);

                    (ArchivableDictionary archivableDict, ArchivableDictionary archivableDictWithScopes) = CopyFromMemoryToArchive(embeddedData);

                    // Write out data description
                    archivableDict.Name = configuration.StorageName;
                    archivableDictWithScopes.Name = configuration.StorageWithScopeName;
                    archive.WriteDictionary(archivableDict);
                    archive.WriteDictionary(archivableDictWithScopes);
                }

                // Unknown dictionaries kept by ReadFromDocument are appended unchanged, so
                // dictionaries this serializer does not recognise survive a load-and-save cycle.
                _parent.EmbeddedData.UnknownData.ForEach(archive.WriteDictionary);
            }
            catch (BinaryArchiveException ba)
            {
                // Only archive errors are caught here; any other exception reaches the caller.
                _logger.LogException(ba, "Failed to write embedded data to archive.", LogLevel.Error);
            }
        }

        private static void CopyFromArchiveToMemory(RhinoEmbeddedDataObjectsForDocument embeddedData, ArchivableDictionary dict, ArchivableDictionary dictWithScopes)
        {
            // Unscoped keys are parsed as EmbeddedDataChunkKey and converted to the scoped key
            // type so both sets can be merged. A missing dictionary yields an empty map.
            Dictionary<EmbeddedDataChunkScopeKey, string> inactiveDict = dict is not null ? dict.ToDictionary(x => (EmbeddedDataChunkScopeKey)EmbeddedDataChunkKey.Parse(x.Key), x => x.Value.ToString()) : new Dictionary<EmbeddedDataChunkScopeKey, string>();
            Dictionary<EmbeddedDataChunkScopeKey, string> activeDict = dictWithScopes is null ? new Dictionary<EmbeddedDataChunkScopeKey, string>() : dictWithScopes.ToDictionary(x => EmbeddedDataChunkScopeKey.Parse(x.Key), x => x.Value.ToString());

            var data = MergeInactiveAndActiveDictionaries();

            embeddedData.Init(data);

            return;

            // Inactive chunks -> Have no Scope
            // Active chunks -> Have Scope
            Dictionary<DataObjectIdentifier, string> MergeInactiveAndActiveDictionaries()
            {
                // Chunks with the same Id and Scope form one group, whichever dictionary they came
                // from.
                return inactiveDict.Concat(activeDict) // Concatenate both dictionaries
                    .GroupBy(entry => new DataObjectIdentifier(entry.Key.Id, entry.Key.Scope)) // Group chunks from both dictionaries using the identifier as key
                    .ToDictionary(group => group.Key, ConcatChunks); // create data dictionary by concatenation all entries with the same key and sort them by index.

                // Sorting by Index restores the written order whatever order the dictionary holds.
                // For example, chunks read as 1 then 0 are joined as chunk 0 followed by chunk 1.
                string ConcatChunks(IEnumerable<KeyValuePair<EmbeddedDataChunkScopeKey, string>> dataChunksWithSameKey) => string.Concat(dataChunksWithSameKey.OrderBy(entry => entry.Key.Index).Select(entry => entry.Value));
            }
        }

        private static (ArchivableDictionary inactive, ArchivableDictionary active) CopyFromMemoryToArchive(RhinoEmbeddedDataObjectsForDocument embeddedData)
        {
            var archiveDict = new ArchivableDictionary();
            var archiveDictWithScopes = new ArchivableDictionary();

            foreach(var (identifier, data) in embeddedData.GetAllStoredData())
            {
                // An empty or null string still gets one chunk at index 0, so the identifier still
                // appears in the archive.
                if (string.IsNullOrEmpty(data))
                {
                    AddToArchive(archiveDict, archiveDictWithScopes, identifier, 0, data);
                }
                else
                {
                    int pos = 0, index = 0;
                    while (pos < data.Length)
                    {
                        // Determine size of chunk: Calculate number characters until the end of string or chunk size is reached
                        int chunkSize = Math.Min(data.Length - pos, ChunkSize);

                        // cut piece -> create object
                        string piece = data.Substring(pos, chunkSize);

                        //serialize to archive dict
                        AddToArchive(archiveDict, archiveDictWithScopes, identifier, index, piece);

                        // Advancing by the full ChunkSize is enough because only the last chunk
                        // can be shorter, and the loop ends after it.
                        pos += ChunkSize;
                        index++;
                    }
                }
            }
            return (archiveDict, archiveDictWithScopes);

            void AddToArchive(ArchivableDictionary archive, ArchivableDictionary archiveWithScope, DataObjectIdentifier identifier, int index, string value)
            {
                // Identifiers with an empty Scope go to the unscoped dictionary, keyed by Id and
                // Index; all other keys also include the Scope.
                if (identifier.Scope == string.Empty)
                {
                    var dictKey = new EmbeddedDataChunkKey() { Id = identifier.Id, Index = index };
                    archive.Set(dictKey.ToString(), value);
                }
                else
                {
                    var dictKey = new EmbeddedDataChunkScopeKey() { Id = identifier.Id, Index = index, Scope = identifier.Scope};
                    archiveWithScope.Set(dictKey.ToString(), value);
                }
            }
        }
    }
}
