using System;
using System.Collections.Generic;
using System.Linq;
using Eltador.Rhino.Plugin.Documents;
using Rhino.Collections;
using Rhino.FileIO;

namespace Eltador.Rhino.Plugin.EmbeddedData;

/// <summary>
/// Handles writing and reading embedded data in the .3dm file
/// </summary>
public class RhinoEmbeddedDataSerializer
{
    private readonly RhinoDocument _parent;
    private readonly EmbeddedDataObjectConfiguration[] _configurations;
    private readonly ILogger _logger;

    // https://developer.rhino3d.com/guides/opennurbs/custom-user-data-per-document/
    // Reading and writing a dictionary with more than 16,777,214 characters of text will corrupt the plug-in data section of 3dm file.
    public const int ChunkSize = 16_777_214;


    public RhinoEmbeddedDataSerializer(RhinoDocument parent, EmbeddedDataObjectConfiguration[] configurations, ILogger logger)
    {
        _configurations = configurations;
        _parent = parent;
        _logger = logger;
    }

    /// <summary>
    /// Read the embedded data from the archive and store it in the corresponding RhinoEmbeddedDataObjectsForDocument member
    /// </summary>
    public void ReadFromDocument(BinaryArchiveReader archive)
    {
        try
        {
            var dataInArchive = new Dictionary<string, ArchivableDictionary>();

            // read all data regardless if we know it or not
            // if we don't read it and shutdown Rhino, we may write null embedded data when writing storage when saving!
            // not sure why this happens, it suggests BinaryArchiveReader is bugged
            while (!archive.AtEnd())
            {
                var dict = archive.ReadDictionary();
                dataInArchive[dict.Name] = dict;
            }

            foreach (var config in _configurations)
            {
                var hasPlainStorage = dataInArchive.TryGetValue(config.StorageName, out var plainStorage);
                if (hasPlainStorage)
                {
                    dataInArchive.Remove(config.StorageName);
                }

                var hasStorageWithScope = dataInArchive.TryGetValue(config.StorageWithScopeName, out var storageWithScope);
                if (hasStorageWithScope)
                {
                    dataInArchive.Remove(config.StorageWithScopeName);
                }

                // if the dictionary is null, then just dont store anything, because we want to keep the default state 'uninitialized'
                if (hasPlainStorage || hasStorageWithScope)
                {
                    CopyFromArchiveToMemory(config.Selector(_parent.EmbeddedData), plainStorage, storageWithScope);
                }
            }

            _parent.EmbeddedData.UnknownData.AddRange(dataInArchive.Values);
        }
        catch (BinaryArchiveException e)
        {
            _logger.LogException(e, "Failed to read embedded data from archive.");
        }
        catch (Exception e)
        {
            _logger.LogException(e);
        }
    }

    /// <summary>
    /// Write the embedded data from the corresponding RhinoEmbeddedDataObjectsForDocument member to the archive
    /// </summary>
    public void WriteToDocument(BinaryArchiveWriter archive)
    {
        try
        {
            foreach (var config in _configurations)
            {
                var (plain, scoped) = CopyFromMemoryToArchive(config.Selector(_parent.EmbeddedData));

                plain.Name = config.StorageName;
                scoped.Name = config.StorageWithScopeName;

                archive.WriteDictionary(plain);
                archive.WriteDictionary(scoped);
            }

            // Write back all unhandled data for forward compatibility
            _parent.EmbeddedData.UnknownData.ForEach(archive.WriteDictionary);
        }
        catch (BinaryArchiveException e)
        {
            _logger.LogException(e, "Failed to write embedded data to archive.");
        }
    }

    private static void CopyFromArchiveToMemory(RhinoEmbeddedDataObjectsForDocument embeddedData, ArchivableDictionary? dict, ArchivableDictionary? dictWithScopes)
    {
        // Parse the raw keys in both dictionaries into something more easier to handle
        var concatenatedChunksWithoutScopes = dict == null
            ? new Dictionary<EmbeddedDataChunkScopeKey, string>()
            : dict.ToDictionary(x => (EmbeddedDataChunkScopeKey)EmbeddedDataChunkKey.Parse(x.Key), x => x.Value.ToString());

        var concatenatedChunks = dictWithScopes == null
            ? new Dictionary<EmbeddedDataChunkScopeKey, string>()
            : dictWithScopes.ToDictionary(x => EmbeddedDataChunkScopeKey.Parse(x.Key), x => x.Value.ToString());

        // Now combine the data into a single dictionary, so we can read them together
        var concatenated = concatenatedChunksWithoutScopes.Concat(concatenatedChunks)
                                                          .GroupBy(entry => (entry.Key.Id, entry.Key.Scope))
                                                          .ToDictionary(group => group.Key, ConcatChunks);

        // Note: currently, we always store the data in chunks of size [ChunkSize] -> even though the same plugin could be updated to store it in one go
        // If we ever changed this behavior, we could consider a 'versioned' reading here and adjust the reading algorithm.

        // NB: It's impossible for us to detect if the embedded data object _failed_ to split the keys correctly, e.g. when a document is created with a old version of EltadorForRhino
        // because both, a single unsplit string and a split string, will make it up to this point.
        // We could manually assign the dictionaries to wherever they need to go, but can't magically determine what's missing.

        // Read all data in the dictionary
        embeddedData.Init(concatenated);

        string ConcatChunks(IEnumerable<KeyValuePair<EmbeddedDataChunkScopeKey, string>> dataChunksWithSameKey)
        {
            var ordered = dataChunksWithSameKey.OrderBy(entry => entry.Key.Index);

            return string.Concat(ordered.Select(entry => entry.Value));
        }
    }

    private static (ArchivableDictionary plainWithoutScopes, ArchivableDictionary) CopyFromMemoryToArchive(RhinoEmbeddedDataObjectsForDocument embeddedData)
    {
        var archive = new ArchivableDictionary();
        var archiveWithScope = new ArchivableDictionary();

        void AddToArchive(Guid id, string scope, int index, string value)
        {
            if (scope == string.Empty)
            {
                // The first default key element has simpler format, to keep the schema as close as possible as it was
                // before the two dictionaries for scoped data
                var key = new EmbeddedDataChunkKey
                {
                    Id = id,
                    Index = index
                };

                archive.Set(key.ToString(), value);
            }
            else
            {
                var key = new EmbeddedDataChunkScopeKey
                {
                    Id = id,
                    Index = index,
                    Scope = scope
                };

                archiveWithScope.Set(key.ToString(), value);
            }
        }

        foreach (var (id, scope, value) in embeddedData.GetAllStoredData())
        {
            if (value is null or "")
            {
                // Prefer to store an empty string instead of leaving the key out
                AddToArchive(id, scope, 0, value);
                continue;
            }

            // Split the data into chunks of size [ChunkSize]
            var index = 0;
            var chunkIndex = 0;
            while (index < value.Length)
            {
                var length = Math.Min(value.Length - index, ChunkSize);
                var chunk = value.Substring(index, length);
                AddToArchive(id, scope, chunkIndex, chunk);

                index += ChunkSize;
                chunkIndex++;
            }
        }

        return (archive, archiveWithScope);
    }
}
