/*
 * Follows documents through the plug-in's document tracking and its embedded data stores:
 * lifecycle events, data kept through save and reopen, change events from data operations, the
 * archive layout inside the saved file, and imports. Documents are opened from text models, some
 * with a plug-in record that PlugInRecord builds from ArchivableDictionary sections as base64, and
 * saved files are read back with ReadPlugInData. Store and Execute run a batch of data operations
 * and wait for it to finish. Describe turns stored objects into a string that does not depend on
 * their order, so sets of objects compare by equality.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Eltador.Bootstrapping;
using Eltador.Cad.Documents;
using Eltador.Cad.EmbeddedData;
using Eltador.Rhino.Plugin.EmbeddedData;
using Rhino;
using Rhino.Collections;
using Rhino.FileIO;
using Xunit;

namespace Eltador.Rhino.Plugin.Tests;

public class DocumentsTests
{
	private const string Box = "units Meters\nmesh \"Box\"\n  v 0,0,0 1,0,0 1,1,0\n  f 0,1,2\n";
	/// <summary>
	/// The record key is written by PlugInRecord and searched for by ReadPlugInData, so both must
	/// use the same value.
	/// </summary>
	private const string PlugInKey = "Eltador.Rhino.Plugin.EltadorRhinoPlugin";

	private static ICadEmbeddedData Data => PluginHost.Cad.EmbeddedData;

	[Fact]
	public void OpenActivateRenameOnSaveAsAndCloseReachTheRenderer()
	{
		var events = new ConcurrentQueue<(string Kind, ICadDocument Document, string Name)>();
		var documents = PluginHost.Cad.Documents;
		EventHandler<DocumentOpenedEventArgs> opened = (_, e) => events.Enqueue(("opened", e.Document, e.Document.Name));
		EventHandler<ActiveDocumentChangedEventArgs> active = (_, e) => events.Enqueue(("active", e.ActiveDocument, e.ActiveDocument.Name));
		EventHandler<DocumentRenamedEventArgs> renamed = (_, e) => events.Enqueue(("renamed", e.Document, e.Document.Name));
		EventHandler<DocumentClosedEventArgs> closed = (_, e) => events.Enqueue(("closed", e.Document, e.Document.Name));
		// The plug-in's own parts hear of a close first, while the document is still open.
		var rhinoDocuments = PluginHost.Services.Resolve<Documents.IRhinoDocuments>();
		// It stays null until DocumentClosing is raised, and Assert.False also fails on null, so
		// the test requires the event and requires that the document was still open when it came.
		bool? closedWhenClosing = null;
		EventHandler<Documents.DocumentClosingEventArgs> closing = (_, e) => closedWhenClosing = e.Document.IsClosed;
		rhinoDocuments.DocumentClosing += closing;
		documents.DocumentOpened += opened;
		documents.ActiveDocumentChanged += active;
		documents.DocumentRenamed += renamed;
		documents.DocumentClosed += closed;
		try
		{
			var doc = PluginHost.Open(Box, "lifecycle");
			var tracked = documents.ActiveDocument;
			Assert.Equal(doc.Path, tracked.Filepath);
			Assert.Contains(tracked, documents.GetAllDocuments());
			// Opening raises both the opened and the active event for the tracked document;
			// waiting for both keeps them ahead of the save events in the queue.
			WaitUntil(() => events.Count(e => e.Document == tracked) == 2);

			// Saving under the same path must not raise a rename; only the second save, to
			// "renamed.txt", should produce one with the name "renamed".
			doc.SaveAs(doc.Path);
			var newPath = Path.Combine(Path.GetDirectoryName(doc.Path)!, "renamed.txt");
			doc.SaveAs(newPath);
			doc.Close();
			WaitUntil(() => events.Any(e => e.Kind == "closed" && e.Document == tracked));

			Assert.Equal(new[] { "opened lifecycle", "active lifecycle", "renamed renamed", "closed renamed" },
				events.Where(e => e.Document == tracked).Select(e => e.Kind + " " + e.Name));
			Assert.Equal(newPath, tracked.Filepath);
			Assert.False(closedWhenClosing);
			Assert.True(tracked.IsClosed);
			Assert.Null(documents.ActiveDocument);
			Assert.DoesNotContain(tracked, documents.GetAllDocuments());
			// After closing, reading the data throws instead of returning an empty set.
			Assert.Throws<DocumentClosedException>(() => Data.EltadorViews.GetAllStoredData(tracked));
		}
		finally
		{
			documents.DocumentOpened -= opened;
			documents.ActiveDocumentChanged -= active;
			documents.DocumentRenamed -= renamed;
			documents.DocumentClosed -= closed;
			rhinoDocuments.DocumentClosing -= closing;
		}
	}

	[Fact]
	public void StoredDataComesBackAfterSaveAndOpenLongValuesInChunks()
	{
		var doc = PluginHost.Open(Box, "data");
		var document = PluginHost.Cad.Documents.ActiveDocument;
		// The value is exactly one chunk long plus "y", so it has to be split into a full chunk
		// and a second chunk holding only "y".
		var longValue = new DataObject(new(Guid.NewGuid(), ""), new string('x', RhinoEmbeddedDataSerializer.ChunkSize) + "y");
		var stores = new[] { Data.EltadorViews, Data.VisualSettingPresets, Data.CollaborationIssues, Data.SiteContextConfiguration,
			Data.SiteContextData, Data.BuildingPerformance, Data.RoomDetection, Data.LightPresets };
		// Each store gets one unscoped and one scoped object, and the scope contains a "|", the
		// same character the archive keys use as a separator.
		for (int i = 0; i < stores.Length; i++)
			Store(stores[i], document, new DataObject(new(Guid.NewGuid(), ""), "kind " + i), new DataObject(new(Guid.NewGuid(), "scope|" + i), "scoped " + i));
		Store(Data.SiteContextData, document, longValue, new DataObject(new(Guid.NewGuid(), ""), ""));
		var before = stores.Select(s => Describe(s.GetAllStoredData(document))).ToArray();

		var path = doc.Path;
		Assert.True(doc.SaveAs(path));
		PluginHost.OpenFile(path);
		var reopened = PluginHost.Cad.Documents.ActiveDocument;

		// Reopening the file creates a new tracked document, so the equal data below can only have
		// come from the saved file.
		Assert.NotSame(document, reopened);
		Assert.Equal(before, stores.Select(s => Describe(s.GetAllStoredData(reopened))));
		// The first chunk is keyed by the bare id and the next one by "id|1".
		var chunks = ReadPlugInData(path).Single(d => d.Name == "Eltador.SiteModelData").Where(e => e.Key.StartsWith(longValue.Identifier.Id.ToString())).ToList();
		Assert.Equal(new[] { $"{longValue.Identifier.Id}", $"{longValue.Identifier.Id}|1" }, chunks.Select(c => c.Key));
		Assert.Equal("y", chunks[1].Value);
	}

	[Fact]
	public void OperationsReportWhatTheyChangedAndMarkTheDocumentModified()
	{
		var doc = PluginHost.Open(Box, "operations");
		var document = PluginHost.Cad.Documents.ActiveDocument;
		var events = new ConcurrentQueue<DataObjectsModifiedEventArgs>();
		EventHandler<DataObjectsModifiedEventArgs> handler = (_, e) => events.Enqueue(e);
		Data.LightPresets.DataObjectsModified += handler;
		try
		{
			var a = new DataObjectIdentifier(Guid.NewGuid(), "");
			var b = new DataObjectIdentifier(Guid.NewGuid(), "room");
			Store(Data.LightPresets, document, new DataObject(a, "1"), new DataObject(b, "2"));
			Assert.True(doc.Modified);
			// The flag is cleared so that the check at the end shows the later operations setting
			// it again.
			doc.Modified = false;
			Execute(Data.LightPresets, document, new SetEmbeddedDataOperation(new DataObject(a, "1")),
				new SetEmbeddedDataOperation(new DataObject(b, "3")), new DeleteEmbeddedDataOperation(new(Guid.NewGuid(), "")));
			Execute(Data.LightPresets, document, new DeleteEmbeddedDataOperation(a));
			Execute(Data.LightPresets, document, new SetEmbeddedDataOperation(new DataObject(b, "3")));

			// Expected events: the first store adds "1" and "2"; the next batch sets a to its
			// current value, changes b to "3" and deletes an unknown id, so only b is reported as
			// changed; deleting a reports it as deleted. Setting b to "3" again changes nothing
			// and raises no event, so there are only three.
			Assert.Equal(new[] { "added 1,2 changed  deleted ", "added  changed 3 deleted ", $"added  changed  deleted {a.Id}" },
				events.Select(e => $"added {string.Join(",", e.Added.Select(x => x.Data))} changed {string.Join(",", e.Changed.Select(x => x.Data))} " +
					$"deleted {string.Join(",", e.Deleted.Select(x => x.Id))}"));
			// The flag can only have been set by the second or third execution, as the fourth
			// changed nothing.
			Assert.True(doc.Modified);
			Assert.Null(Data.LightPresets.GetStoredData(document, a));
			Assert.Equal("3", Data.LightPresets.GetStoredData(document, b).Data);
		}
		finally
		{
			Data.LightPresets.DataObjectsModified -= handler;
		}
	}

	[Fact]
	public void ArchiveChunksAreJoinedByIdAndScopeInIndexOrderAndUnknownSectionsAreKept()
	{
		var id = Guid.NewGuid();
		// Chunks are written out of index order: "{id}|1" before "{id}", and index 1 before index
		// 0 in the scoped section, whose keys read "id|index|scope". Joining by index gives "hello
		// world" and, for scope "a|b", "AB".
		var doc = PluginHost.Open(Box + PlugInRecord(
			Dictionary("Eltador.EltadorViews", ($"{id}|1", "world"), ($"{id}", "hello ")),
			Dictionary("Eltador.EltadorViews.Scoped", ($"{id}|1|a|b", "B"), ($"{id}|0|a|b", "A")),
			Dictionary("Eltador.Future", ("key", "value"))), "archive");
		var document = PluginHost.Cad.Documents.ActiveDocument;

		// The unscoped object has an empty scope, which sorts before "a|b" in ordinal order.
		Assert.Equal($"{id}/ hello world|{id}/a|b AB", Describe(Data.EltadorViews.GetAllStoredData(document)));
		Assert.Empty(Data.LightPresets.GetAllStoredData(document));

		var copy = Path.Combine(Path.GetDirectoryName(doc.Path)!, "copy.txt");
		doc.SaveAs(copy);
		// A section the plug-in does not know is written back unchanged on save.
		Assert.Equal("value", ReadPlugInData(copy).Single(d => d.Name == "Eltador.Future").Single(e => e.Key == "key").Value);
	}

	[Fact]
	public void FilesWithoutTheDataOpenWithNoneAndImportsLeaveTheDocumentsDataAlone()
	{
		// This document is opened only to get a file on disk that contains room detection data.
		var withData = PluginHost.Open(Box + PlugInRecord(Dictionary("Eltador.RoomDetection", ($"{Guid.NewGuid()}", "imported"))), "with-data").Path;
		PluginHost.Open(Box, "without-data");
		var document = PluginHost.Cad.Documents.ActiveDocument;
		Assert.All(new[] { Data.EltadorViews, Data.RoomDetection, Data.LightPresets }, s => Assert.Empty(s.GetAllStoredData(document)));

		Assert.True(RhinoDoc.ActiveDoc.Import(withData));
		// Importing a file that carries data must not add it to the document it is imported into.
		Assert.Empty(Data.RoomDetection.GetAllStoredData(document));
	}

	/// <summary>
	/// All objects go into a single batch, which is why the first event in the operations test
	/// reports both as added together.
	/// </summary>
	private static void Store(ICadEmbeddedDataObjects store, ICadDocument document, params DataObject[] objects) =>
		Execute(store, document, objects.Select(o => (CadEmbeddedDataOperation)new SetEmbeddedDataOperation(o)).ToArray());

	private static void Execute(ICadEmbeddedDataObjects store, ICadDocument document, params CadEmbeddedDataOperation[] operations) =>
		PluginHost.Wait(store.ExecuteOperationsAsync(document, operations));

	/// <summary>The objects as "id/scope data" in id and scope order (the long value by its length and last character).</summary>
	private static string Describe(DataObject[] objects) => string.Join("|", objects
		.OrderBy(o => o.Identifier.Id).ThenBy(o => o.Identifier.Scope, StringComparer.Ordinal)
		.Select(o => $"{o.Identifier.Id}/{o.Identifier.Scope} " + (o.Data.Length > 100 ? $"{o.Data.Length} {o.Data[o.Data.Length - 1]}" : o.Data)));

	private static ArchivableDictionary Dictionary(string name, params (string Key, string Value)[] entries)
	{
		var dictionary = new ArchivableDictionary { Name = name };
		// Entries are set in the order given, which lets the archive test write chunks out of
		// index order.
		foreach (var (key, value) in entries)
			dictionary.Set(key, value);
		return dictionary;
	}

	/// <summary>The plug-in's data record of the host's document format, holding these archive sections.</summary>
	private static string PlugInRecord(params ArchivableDictionary[] dictionaries)
	{
		using var stream = new MemoryStream();
		var writer = new BinaryArchiveWriter(stream);
		// All sections are written one after another into a single stream, which ReadPlugInData
		// reads back until its end.
		foreach (var dictionary in dictionaries)
			writer.WriteDictionary(dictionary);
		// The record is a quoted "plugin" line followed by a single indented data line.
		return $"plugin \"{PlugInKey}\"\n  data {Convert.ToBase64String(stream.ToArray())}\n";
	}

	/// <summary>The archive sections that the plug-in wrote into a saved document file.</summary>
	private static List<ArchivableDictionary> ReadPlugInData(string path)
	{
		// The key line is accepted with or without quotes, and all following data lines are
		// joined, so a record spread over several lines reads as one; Substring(7) drops the "
		// data " prefix.
		var base64 = File.ReadLines(path).SkipWhile(l => l != $"plugin {PlugInKey}" && l != $"plugin \"{PlugInKey}\"").Skip(1)
			.TakeWhile(l => l.StartsWith("  data ")).Select(l => l.Substring(7));
		var reader = new BinaryArchiveReader(new MemoryStream(Convert.FromBase64String(string.Concat(base64))));
		var dictionaries = new List<ArchivableDictionary>();
		while (!reader.AtEnd())
			dictionaries.Add(reader.ReadDictionary());
		return dictionaries;
	}

	/// <summary>
	/// Waits up to 10 seconds and then asserts the condition, so a timeout fails right here.
	/// </summary>
	private static void WaitUntil(Func<bool> condition)
	{
		var limit = Stopwatch.StartNew();
		while (!condition() && limit.ElapsedMilliseconds < 10000)
			PluginHost.Pump(20);
		Assert.True(condition());
	}
}
