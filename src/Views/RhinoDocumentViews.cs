/*
 * The view wrappers of one document's named views, the list RhinoViews keeps. ActiveView is the one
 * named like the view shown in the document's active viewport, or null when that is no named view.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace Eltador.Rhino.Plugin.Views
{
	public class RhinoDocumentViews
	{
		private readonly RhinoDoc _document;
		private readonly List<RhinoView> _views;

		public RhinoDocumentViews(RhinoDoc document, List<RhinoView> views)
		{
			_document = document;
			_views = views;
		}

		public RhinoView ActiveView
		{
			get
			{
				var activeViewName = new ViewInfo(_document.Views.ActiveView.ActiveViewport).Name;
				return _views.SingleOrDefault(view => view.Name == activeViewName);
			}
		}
	}
}
