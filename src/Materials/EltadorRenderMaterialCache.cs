/*
 * Turns a host render material, keyed by a nonzero numeric id, into a parsed result. The result is
 * one of four kinds: empty; simple, wrapping a cached own-type material; double-sided, with its
 * front and back children resolved the same way; or simple, around the host material itself.
 * Own-type materials are created once per id and kept in a dictionary that is never pruned. Later
 * calls with the same id, child ids included, therefore get the same object.
 */
namespace Eltador.Rhino.Plugin.Materials
{
	using System.Collections.Generic;
	using global::Rhino.Render;

	/// <summary>
	/// Provides an in-memory cache for Eltador render materials.
	/// It is the main entry point when dealing with the Eltador material.
	/// </summary>
	public class EltadorRenderMaterialCache
	{
		/// <summary>
		/// Keyed by the caller's id for top-level materials and by RenderHash for double-sided
		/// children. Entries are only ever added, never replaced or removed.
		/// </summary>
		private readonly Dictionary<uint, EltadorRenderMaterial> _materials;

		public EltadorRenderMaterialCache()
		{
			_materials = new Dictionary<uint, EltadorRenderMaterial>();
		}

		internal EltadorRenderMaterialCache(Dictionary<uint, EltadorRenderMaterial> initialMaterials)
		{
			// The given dictionary is used directly, so the caller and the cache share it and see
			// each other's additions.
			_materials = initialMaterials;
		}

		/// <summary>
		/// It parses the current Rhino material to use them to use in the Eltador context. It uses a cache to compare
		/// two Rhino materials and return the cached one if it already exists.
		/// </summary>
		/// <remarks>
		/// It tries to cast the Rhino materials, so id doesn't contain any material. If the material is a double sided material
		/// it will fetch the id of the front and back material.
		/// </remarks>
		public ParsedRhinoMaterial ParseMaterial(uint idToBeAdded, RenderMaterial renderMaterial)
		{
			// An id of zero or a null material gives the empty result before any cache lookup, so
			// this path never stores anything under zero.
			if (idToBeAdded == 0 || renderMaterial == null)
			{
				return ParsedRhinoMaterial.CreateEmpty();
			}

			// The order of checks matters. An id already in the cache returns its stored material
			// even if the passed material differs. Only materials that are neither own-type nor
			// double-sided fall through to the plain wrapper at the end.
			if (TryGetEltadorMaterial(idToBeAdded, renderMaterial, out var eltadorMaterial))
			{
				return ParsedRhinoMaterial.CreateSimpleMaterial(idToBeAdded, eltadorMaterial);
			}

			if (TryGetDoubleSidedMaterial(idToBeAdded, renderMaterial, out var parsedDoubledSidedMaterial))
			{
				return parsedDoubledSidedMaterial;
			}

			return ParsedRhinoMaterial.CreateSimpleMaterial(idToBeAdded, renderMaterial);
		}

		private bool TryGetEltadorMaterial(uint idToBeAdded, RenderMaterial renderMaterial, out EltadorRenderMaterial eltadorRenderMaterial)
		{
			// The lookup comes before the type check, so the Add below never meets an existing
			// key.
			if (_materials.TryGetValue(idToBeAdded, out eltadorRenderMaterial))
			{
				return true;
			}

			if (IsEltadorMaterial(renderMaterial))
			{
				// We can't easily copy the Rhino render material into the Eltador render material, because they are
				// native parts. Therefore we create a new Eltador render material and add it the cache.
				eltadorRenderMaterial = new EltadorRenderMaterial(renderMaterial);
				_materials.Add(idToBeAdded, eltadorRenderMaterial);
				return true;
			}

			return false;
		}

		private bool IsEltadorMaterial(RenderMaterial renderMaterial)
		{
			// The null-conditional makes a null material compare unequal, so the result is false
			// rather than an exception.
			return renderMaterial?.TypeId == typeof(EltadorRenderMaterial).GUID;
		}

		private bool TryGetDoubleSidedMaterial(uint idToBeAdded, RenderMaterial renderMaterial, out ParsedRhinoMaterial parsedRhinoMaterial)
		{
			if (IsDoubleSidedMaterial(renderMaterial))
			{
				var frontMaterial = GetFrontMaterial(renderMaterial, out var frontMaterialId);
				var backMaterial = GetBackMaterial(renderMaterial, out var backMaterialId);
				parsedRhinoMaterial = ParsedRhinoMaterial.CreateDoubleSidedMaterial(idToBeAdded, renderMaterial, frontMaterialId, frontMaterial, backMaterialId, backMaterial);
				return true;
			}

			parsedRhinoMaterial = null;
			return false;
		}

		private bool IsDoubleSidedMaterial(RenderMaterial renderMaterial)
		{
			// Rhino returns the same type id for general double sided materials and Eltador double sided materials.
			return renderMaterial.TypeId == ContentUuids.DoubleSidedMaterialType;
		}

		private RenderMaterial GetBackMaterial(RenderMaterial doubleSidedMaterial, out uint backMaterialId)
		{
			return GetChildMaterial(doubleSidedMaterial, "back", out backMaterialId);
		}

		private RenderMaterial GetFrontMaterial(RenderMaterial doubleSidedMaterial, out uint frontMaterialId)
		{
			return GetChildMaterial(doubleSidedMaterial, "front", out frontMaterialId);
		}

		private RenderMaterial GetChildMaterial(RenderMaterial doubleSidedMaterial, string slotName, out uint childMaterialId)
		{
			// A missing slot yields null and therefore id 0. The lookup then finds nothing and
			// IsEltadorMaterial returns false for null, so the null child is returned as is.
			var childMaterial = (RenderMaterial)doubleSidedMaterial.FindChild(slotName);
			childMaterialId = childMaterial?.RenderHash ?? 0; // We need the original material to get the correct id.
			if (TryGetEltadorMaterial(childMaterialId, childMaterial, out var cachedChildMaterial))
			{
				return cachedChildMaterial;
			}

			return childMaterial;
		}
	}
}
