/*
 * Writes debug log entries for Rhino document, table, object, render content and sun events. The
 * constructor subscribes every handler as an anonymous lambda with no stored reference, so the
 * handlers stay attached for the life of the process. Document open, close and save events are
 * always logged. All other events go through LogContentEvent, which drops them while any document
 * open is in progress. Small helpers format file names, object attributes, render content chains
 * and texture mapping changes.
 */
using System;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Render;

namespace Eltador.Rhino.Plugin.Debugging
{
	public class RhinoEventLogger
	{
		private readonly ILogger _logger;
		private readonly RhinoVersion _version;

		/// <summary>
		/// Counts document opens in progress: BeginOpenDocument raises it and EndOpenDocument
		/// lowers it. If two Begins arrive before their Ends, the count is 2 and content logging
		/// resumes only after both Ends.
		/// </summary>
		private int _numberOfOpeningDocuments;

		public RhinoEventLogger(ILogger logger, RhinoVersion version)
		{
			_logger = logger;
			_version = version;

			// The events are static, so each extra instance of this class subscribes again and
			// logs every event once more.
			RegisterEvents();
		}

		private void RegisterEvents()
		{
			RhinoDoc.NewDocument += (_, args) =>
				_logger.LogDebug($"NewDocument ({GetName(args.Document.Path)})");

			RhinoDoc.BeginOpenDocument += (_, args) =>
			{
				_numberOfOpeningDocuments++;
				_logger.LogDebug($"BeginOpenDocument ({GetName(args.FileName)} // Reference: {args.Reference} // Merge: {args.Merge})");
			};

			RhinoDoc.EndOpenDocument += (_, args) =>
			{
				_numberOfOpeningDocuments--;
				_logger.LogDebug($"EndOpenDocument ({GetName(args.FileName)} // Reference: {args.Reference} // Merge: {args.Merge})");
			};

			RhinoDoc.CloseDocument += (_, args) =>
				_logger.LogDebug($"CloseDocument ({GetName(args.Document.Path)})");

			RhinoDoc.BeginSaveDocument += (_, args) =>
				_logger.LogDebug($"BeginSaveDocument ({GetName(args.Document.Path)} => {GetName(args.FileName)})");

			RhinoDoc.EndSaveDocument += (_, args) =>
				_logger.LogDebug($"EndSaveDocument ({GetName(args.Document.Path)} => {GetName(args.FileName)})");

			RhinoDoc.MaterialTableEvent += (_, args) => LogContentEvent($"Material {args.EventType} [{args.Index}] (old: {args.OldSettings})");
			RhinoDoc.AddRhinoObject += (_, args) => LogContentEvent($"Add object {args.ObjectId} ({args.TheObject}{FormatAttributeInfo(args.TheObject.Attributes)})");
			RhinoDoc.UndeleteRhinoObject += (_, args) => LogContentEvent($"Undelete object {args.ObjectId} ({args.TheObject}{FormatAttributeInfo(args.TheObject.Attributes)})");
			RhinoDoc.DeleteRhinoObject += (_, args) => LogContentEvent($"Delete object {args.ObjectId} ({args.TheObject}{FormatAttributeInfo(args.TheObject.Attributes)})");
			// Only this handler passes both old and new attributes, so only attribute
			// modifications can print "old => new" values.
			RhinoDoc.ModifyObjectAttributes += (_, args) => LogContentEvent($"Modify attributes of object {args.RhinoObject.Id} ({args.RhinoObject}{FormatAttributeInfo(args.OldAttributes, args.NewAttributes)})");
			RhinoDoc.InstanceDefinitionTableEvent += (_, args) => LogContentEvent($"Definition {args.EventType} [{args.InstanceDefinitionIndex}] ({args.OldState} => {args.NewState})");
			RhinoDoc.LightTableEvent += (_, args) => LogContentEvent($"Light {args.EventType} [{args.LightIndex}] ({args.OldState} => {args.NewState})");
			RhinoDoc.LayerTableEvent += (_, args) => LogContentEvent($"Layer {args.EventType} [{args.LayerIndex}] ({args.OldState} => {args.NewState})");

			RhinoDoc.RenderMaterialsTableEvent += (_, args) =>
			{
				// Only assignment changes are logged; other render material table events are
				// ignored.
				if (args is RhinoDoc.RenderMaterialAssignmentChangedEventArgs renderMaterialAssignmentEventArgs)
				{
					var description = renderMaterialAssignmentEventArgs.IsObject
						? $"object {renderMaterialAssignmentEventArgs.ObjectId}"
						: $"layer {renderMaterialAssignmentEventArgs.LayerId}";
					LogContentEvent($"RenderMaterial assignment of {description} changed: {renderMaterialAssignmentEventArgs.OldRenderMaterial} => {renderMaterialAssignmentEventArgs.NewRenderMaterial}");
				}
			};
			RenderContent.ContentAdded += (_, args) => LogContentEvent($"Added {Format(args.Content)}");
			RenderContent.ContentChanged += (_, args) => LogContentEvent($"Changed {Format(args.Content)}");
			RenderContent.ContentDeleting += (_, args) => LogContentEvent($"Deleting {Format(args.Content)}");
			RenderContent.ContentDeleted += (_, args) => LogContentEvent($"Deleted {Format(args.Content)}");
			RenderContent.ContentReplacing += (_, args) => LogContentEvent($"Replacing {Format(args.Content)}");
			RenderContent.ContentReplaced += (_, args) => LogContentEvent($"Replaced {Format(args.Content)}");
			RenderContent.ContentRenamed += (_, args) => LogContentEvent($"Renamed {Format(args.Content)}");
			RenderContent.ContentUpdatePreview += (_, args) => LogContentEvent($"Update Preview {Format(args.Content)}");
			RenderContent.ContentFieldChanged += (_, args) => LogContentEvent($"Field {args.FieldName} Changed {Format(args.Content)}");
			// The texture mapping event is subscribed only when the running Rhino version reports
			// support for it.
			if (_version.SupportsTextureMappingEvent)
				RhinoDoc.TextureMappingEvent += (_, args) => LogContentEvent(GetTextureMappingEventLogText(args));

			Sun.Changed += (_, args) => LogContentEvent($"Sun Changed (Context = {args.Context})");
		}

		/// <summary>
		/// A null path prints as "&lt;Untitled&gt;"; otherwise the directory is stripped and only
		/// the file name is shown.
		/// </summary>
		private static string GetName(string filename)
		{
			return filename == null ? "<Untitled>" : System.IO.Path.GetFileName(filename);
		}

		/// <summary>
		/// Appends " // key: value" for type, space, layer and visibility. With one argument the
		/// old and new values are identical, so each key prints once. With two, changed keys print
		/// "old =&gt; new", for example " // Layer: 0 =&gt; 3".
		/// </summary>
		private string FormatAttributeInfo(ObjectAttributes attributes, ObjectAttributes newAttributes = null)
		{
			newAttributes ??= attributes;
			var result = new StringBuilder();

			Compare("Type", x => x.IsInstanceDefinitionObject ? "In block" : "Top level");
			Compare("Space", x => x.Space);
			Compare("Layer", x => x.LayerIndex);
			Compare("Visibility", x => x.Visible ? "Visible" : "Hidden");

			return result.ToString();
			void Compare<T>(string key, Func<ObjectAttributes, T> selector)
			{
				var oldValue = selector(attributes);
				var newValue = selector(newAttributes);

				if (Equals(oldValue, newValue))
					result.Append($" // {key}: {oldValue}");
				else
					result.Append($" // {key}: {oldValue} => {newValue}");
			}
		}

		/// <summary>
		/// Walks from the content up its Parent chain and appends one entry per level, with no
		/// separator, until Parent is null. A texture inside a material yields "Texture ... (id /
		/// name)" followed directly by "Material ... (id / name)".
		/// </summary>
		private string Format(RenderContent content)
		{
			var result = new System.Text.StringBuilder();

			while (true)
			{
				var contentKind = content switch
				{
					RenderMaterial => "Material",
					RenderTexture => "Texture",
					RenderEnvironment => "Environment",
					_ => "Content",
				};

				result.Append($"{contentKind} {content.TypeName} ({content.Id} / {content.Name})");

				content = content.Parent;

				if (content is null)
					break;
			}

			return result.ToString();
		}

		private void LogContentEvent(string text)
		{
			if (_numberOfOpeningDocuments == 0)
				_logger.LogDebug(text);
		}

		/// <summary>
		/// Other event kinds log only their type and the new mapping id. A Modified event also
		/// names the first document object that uses the new mapping, or reports "no containing
		/// object found" when there is no new mapping or no match.
		/// </summary>
		private static string GetTextureMappingEventLogText(RhinoDoc.TextureMappingEventArgs args)
		{
			var newMappingId = args.NewMapping?.Id;
			if (args.EventType == RhinoDoc.TextureMappingEventType.Modified)
			{
				// The scan visits every document object and each of its texture channels, so its
				// cost grows with document size.
				var containingObject = newMappingId.HasValue
					? args.Document.Objects.FirstOrDefault(o => ObjectContainsTextureMapping(o, newMappingId.Value))
					: null;

				if (containingObject != null)
					return $"Texture mapping {args.EventType} ({newMappingId}, belongs to {containingObject.Id} ({containingObject}))";

				return $"Texture mapping {args.EventType} ({newMappingId}, no containing object found)";
			}

			return $"Texture mapping {args.EventType} ({newMappingId})";
		}

		/// <summary>
		/// Returns true at the first texture channel whose mapping has the given id; channels
		/// without a mapping are skipped.
		/// </summary>
		static bool ObjectContainsTextureMapping(RhinoObject obj, Guid textureMappingGuid)
		{
			foreach (var textureChannel in obj.GetTextureChannels())
			{
				var textureMapping = obj.GetTextureMapping(textureChannel);
				if (textureMapping != null && textureMapping.Id == textureMappingGuid)
					return true;
			}
			return false;
		}
	}
}
