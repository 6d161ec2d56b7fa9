// Stand-in for RhinoCommon's render content (Rhino.Render.RenderContent): an in-memory content with typed fields, child
// slots, a CRC render hash, a link to the document that owns it, and the static content events raised by real edits.
using System.Globalization;
using Rhino.Display;
using Rhino.Render.Fields;

namespace Rhino.Render;

public abstract class RenderContent
{
	public enum ChangeContexts
	{
		Program = 2,
		/// <summary>The change is made silently: no change event follows.</summary>
		Ignore = 3,
	}

	public enum ShowContentChooserFlags
	{
		None = 0,
	}

	public enum MatchDataResult
	{
		None,
		Some,
	}

	private sealed class ChildSlot
	{
		public string Name;
		public RenderContent Child;
		public bool On;
		public double Amount = 100.0;
	}

	private readonly List<ChildSlot> _slots = new();
	private string _name = "";
	private RhinoDoc _document;
	private int _changeDepth;
	private bool _changedInBatch;

	protected RenderContent()
	{
		Fields = new FieldDictionary(this);
	}

	public static event EventHandler<RenderContentEventArgs> ContentAdded;
	public static event EventHandler<RenderContentEventArgs> ContentDeleting;
	public static event EventHandler<RenderContentEventArgs> ContentDeleted;
	public static event EventHandler<RenderContentEventArgs> ContentReplacing;
	public static event EventHandler<RenderContentEventArgs> ContentReplaced;
	public static event EventHandler<RenderContentEventArgs> ContentRenamed;
	public static event EventHandler<RenderContentEventArgs> ContentUpdatePreview;
	public static event EventHandler<RenderContentChangedEventArgs> ContentChanged;
	public static event EventHandler<RenderContentFieldChangedEventArgs> ContentFieldChanged;

	/// <summary>The content classes that plug-ins registered, which the host can make by their type id.</summary>
	private static readonly List<Type> Registered = new();

	internal static IEnumerable<Type> RegisteredTypes => Registered;

	/// <summary>Registers the plug-in assembly's public, concrete content classes that have a parameterless constructor;
	/// answers those newly registered.</summary>
	public static Type[] RegisterContent(PlugIns.PlugIn plugin)
	{
		var types = plugin.Assembly.GetExportedTypes()
			.Where(t => typeof(RenderContent).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null && !Registered.Contains(t))
			.ToArray();
		Registered.AddRange(types);
		return types;
	}

	/// <summary>Makes a content of a built-in or registered type (null for any other); a material is added to the document.</summary>
	public static RenderContent Create(Type type, ShowContentChooserFlags flags, RhinoDoc doc)
	{
		var content = RenderContentType.NewContentFromTypeId(type.GUID);
		if (doc != null && content is RenderMaterial material)
			doc.RenderMaterials.Add(material);
		return content;
	}

	/// <summary>Finds a content of the document, children included; null when absent.</summary>
	public static RenderContent FromId(RhinoDoc doc, Guid instanceId) =>
		doc?.RenderMaterials.SelectMany(m => m.SelfAndDescendants()).FirstOrDefault(c => c.Id == instanceId);

	public Guid Id { get; } = Guid.NewGuid();

	public string Name
	{
		get => _name;
		set
		{
			if (_name == value)
				return;
			_name = value;
			if (DocumentOwner is { } doc)
				ContentRenamed?.Invoke(this, new RenderContentEventArgs(this, doc));
			Changed(ChangeContexts.Program);
		}
	}

	/// <summary>The [Guid] of the class; the built-in contents answer their ContentUuids value.</summary>
	public virtual Guid TypeId => GetType().GUID;

	public abstract string TypeName { get; }

	public virtual string TypeDescription => TypeName;

	public FieldDictionary Fields { get; }

	public RhinoDoc DocumentOwner => Parent != null ? Parent.DocumentOwner : _document;

	public RhinoDoc DocumentAssoc => DocumentOwner;

	public uint RenderHash => CalculateRenderHash2(CrcRenderHashFlags.Normal, null);

	/// <summary>CRC-32 over the type id, the field names and values, the mapping of a texture and every child slot
	/// (name, on, amount and the child's own render hash). The name is not part of it.</summary>
	protected virtual uint CalculateRenderHash2(CrcRenderHashFlags flags, string[] excludeParameterNames)
	{
		var crc = new Crc32();
		crc.Add(TypeId.ToString());
		foreach (var field in Fields)
		{
			if (excludeParameterNames != null && excludeParameterNames.Contains(field.Name))
				continue;
			crc.Add(field.Name);
			crc.Add(FormatValue(field.Value));
		}
		crc.Add(HashedState);
		foreach (var slot in _slots)
		{
			crc.Add(slot.Name);
			crc.Add(slot.On ? "1" : "0");
			crc.Add(FormatValue(slot.Amount));
			crc.Add(slot.Child?.RenderHash.ToString(CultureInfo.InvariantCulture) ?? "-");
		}
		return crc.Value;
	}

	/// <summary>State outside the fields that the render hash must cover.</summary>
	private protected virtual string HashedState => "";

	public RenderContent Parent { get; private set; }

	public RenderContent FirstChild => _slots.Find(s => s.Child != null)?.Child;

	public RenderContent NextSibling
	{
		get
		{
			if (Parent == null)
				return null;
			var slots = Parent._slots;
			for (int i = slots.FindIndex(s => s.Child == this) + 1; i < slots.Count; i++)
			{
				if (slots[i].Child != null)
					return slots[i].Child;
			}
			return null;
		}
	}

	public bool TopLevel => Parent == null;

	public RenderContent FindChild(string childSlotName) => Slot(childSlotName)?.Child;

	/// <summary>Puts the content in the slot (null empties it). Fails for a content that already belongs elsewhere.</summary>
	public bool SetChild(RenderContent renderContent, string childSlotName)
	{
		if (renderContent != null && (renderContent._document != null || renderContent.Parent != null && renderContent.Parent != this))
			return false;

		var slot = Slot(childSlotName, create: true);
		if (slot.Child == renderContent)
			return true;
		if (slot.Child != null)
			slot.Child.Parent = null;
		slot.Child = renderContent;
		if (renderContent != null)
			renderContent.Parent = this;
		Changed(ChangeContexts.Program);
		return true;
	}

	public bool SetChildSlotOn(string childSlotName, bool bOn, ChangeContexts changeContext)
	{
		var slot = Slot(childSlotName, create: true);
		if (slot.On != bOn)
		{
			slot.On = bOn;
			Changed(changeContext);
		}
		return true;
	}

	/// <summary>The amount is a percentage (100 = full).</summary>
	public bool SetChildSlotAmount(string childSlotName, double amount, ChangeContexts changeContext)
	{
		var slot = Slot(childSlotName, create: true);
		if (slot.Amount != amount)
		{
			slot.Amount = amount;
			Changed(changeContext);
		}
		return true;
	}

	/// <summary>The child slots in order (for the document file writer); a slot may be empty.</summary>
	internal IEnumerable<(string Name, RenderContent Child, bool On, double Amount)> ChildSlots =>
		_slots.Select(s => (s.Name, s.Child, s.On, s.Amount)).ToList();

	internal bool ChildSlotOn(string childSlotName) => Slot(childSlotName)?.On ?? false;

	internal double ChildSlotAmount(string childSlotName) => Slot(childSlotName)?.Amount ?? 100.0;

	/// <summary>Changes between BeginChange and the outermost EndChange are reported once, by EndChange.</summary>
	public void BeginChange(ChangeContexts changeContext) => _changeDepth++;

	public bool EndChange()
	{
		if (_changeDepth == 0)
			return false;
		if (--_changeDepth == 0 && _changedInBatch)
		{
			_changedInBatch = false;
			RaiseChanged();
		}
		return true;
	}

	public virtual IEnumerable<string> FilesToEmbed => Enumerable.Empty<string>();

	public virtual MatchDataResult MatchData(RenderContent oldContent) => MatchDataResult.None;

	internal IEnumerable<RenderContent> SelfAndDescendants()
	{
		yield return this;
		foreach (var slot in _slots)
		{
			if (slot.Child == null)
				continue;
			foreach (var content in slot.Child.SelfAndDescendants())
				yield return content;
		}
	}

	/// <summary>True for a top-level content that no document owns yet.</summary>
	internal bool CanAttach => _document == null && Parent == null;

	/// <summary>Called by the document's table when it takes (doc) or gives up (null) this content.</summary>
	internal void Attach(RhinoDoc doc) => _document = doc;

	internal static void RaiseAdded(RenderContent content, RhinoDoc doc) =>
		ContentAdded?.Invoke(content, new RenderContentEventArgs(content, doc));

	internal static void RaiseDeleting(RenderContent content, RhinoDoc doc) =>
		ContentDeleting?.Invoke(content, new RenderContentEventArgs(content, doc));

	internal static void RaiseDeleted(RenderContent content, RhinoDoc doc) =>
		ContentDeleted?.Invoke(content, new RenderContentEventArgs(content, doc));

	internal void OnFieldChanged(string fieldName)
	{
		if (DocumentOwner is { } doc)
			ContentFieldChanged?.Invoke(this, new RenderContentFieldChangedEventArgs(this, doc, fieldName));
		Changed(ChangeContexts.Program);
	}

	private protected void Changed(ChangeContexts changeContext)
	{
		if (changeContext == ChangeContexts.Ignore)
			return;
		if (_changeDepth > 0)
			_changedInBatch = true;
		else
			RaiseChanged();
	}

	private void RaiseChanged()
	{
		if (DocumentOwner is { } doc)
			ContentChanged?.Invoke(this, new RenderContentChangedEventArgs(this, doc));
	}

	private ChildSlot Slot(string name, bool create = false)
	{
		var slot = _slots.Find(s => s.Name == name);
		if (slot == null && create)
			_slots.Add(slot = new ChildSlot { Name = name });
		return slot;
	}

	private static string FormatValue(object value) => value switch
	{
		null => "",
		double d => d.ToString("R", CultureInfo.InvariantCulture),
		float f => f.ToString("R", CultureInfo.InvariantCulture),
		Color4f c => c.AsSystemColor().ToArgb().ToString(CultureInfo.InvariantCulture),
		_ => Convert.ToString(value, CultureInfo.InvariantCulture),
	};
}
