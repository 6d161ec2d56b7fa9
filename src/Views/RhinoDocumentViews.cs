/*
 * The view wrappers of one document's named views, as RhinoViews keeps them. ActiveView is the one
 * named like the view shown in the document's active viewport, or null when that is no named view.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Views
{
	public class RhinoDocumentViews : List<RhinoView>
	{
		private readonly RhinoDoc _document;

		public RhinoDocumentViews(RhinoDoc document)
		{
			_document = document;
		}

		public RhinoView ActiveView
		{
			get
			{
				var activeViewName = new ViewInfo(_document.Views.ActiveView.ActiveViewport).Name;
				return this.SingleOrDefault(view => view.Name == activeViewName);
			}
		}
	}
}
