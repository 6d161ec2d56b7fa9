// Stand-in for RhinoCommon's view tables (Rhino.DocObjects.Tables.ViewTable, NamedViewTable): one view with its viewport, and named views kept as projection snapshots.
using Rhino.Display;

namespace Rhino.DocObjects.Tables
{
	public class ViewTable
	{
		private readonly List<RhinoView> _views = new();

		internal ViewTable(RhinoDoc doc)
		{
			_views.Add(new RhinoView(doc, "Perspective"));
		}

		/// <summary>
		/// This stub always returns the single Perspective view made in the constructor. In Rhino
		/// the active view follows the user and can be null.
		/// </summary>
		public RhinoView ActiveView => _views[0];

		internal RhinoViewport FindViewport(Guid id) => _views.Select(v => v.ActiveViewport).FirstOrDefault(v => v.Id == id);

		public void Redraw()
		{
			foreach (var view in _views)
				view.Redraw();
		}
	}

	public class NamedViewTable : IEnumerable<ViewInfo>
	{
		private readonly RhinoDoc _doc;
		private readonly List<ViewInfo> _views = new();

		internal NamedViewTable(RhinoDoc doc) => _doc = doc;

		public int Count => _views.Count;

		public ViewInfo this[int index] => index >= 0 && index < _views.Count ? _views[index] : null;

		public int FindByName(string name) => _views.FindIndex(v => v.Name == name);

		/// <summary>Saves the viewport's current projection under the name (replacing a view of that name); -1 when there is no such viewport.</summary>
		public int Add(string name, Guid viewportId)
		{
			var viewport = _doc.Views.FindViewport(viewportId);
			if (viewport == null || string.IsNullOrEmpty(name))
				return -1;
			return Add(new ViewInfo(name, new ViewportInfo(viewport.Info)));
		}

		internal int Add(ViewInfo view)
		{
			int index = FindByName(view.Name);
			if (index >= 0)
				_views[index] = view;
			else
				_views.Add(view);
			_doc.Modified = true;
			return index >= 0 ? index : _views.Count - 1;
		}

		public bool Delete(int index)
		{
			if (index < 0 || index >= _views.Count)
				return false;
			_views.RemoveAt(index);
			_doc.Modified = true;
			return true;
		}

		public bool Rename(int index, string newName)
		{
			if (index < 0 || index >= _views.Count || string.IsNullOrEmpty(newName))
				return false;
			int existing = FindByName(newName);
			if (existing >= 0 && existing != index)
				return false;
			_views[index].Name = newName;
			_doc.Modified = true;
			return true;
		}

		/// <summary>Copies the named view's projection into the viewport.</summary>
		public bool Restore(int index, RhinoViewport viewport)
		{
			var view = this[index];
			if (view == null || viewport == null)
				return false;
			viewport.Restore(view);
			return true;
		}

		public IEnumerator<ViewInfo> GetEnumerator() => _views.ToList().GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
