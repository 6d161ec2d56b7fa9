/*
 * Keeps, per document runtime serial number, a map from material Guid to name for every material
 * named with the bare stamp or the stamp plus a " (n)" suffix, so that a free default name can be
 * proposed. Load builds the map by walking all document materials and their children. Add, Change
 * and Remove keep it in step with single materials, while Clear drops the document entirely.
 * GetNameProposal reads the map, and IsDefaultName applies the same pattern test to a wider set of
 * stock names.
 */
namespace Eltador.Rhino.Plugin.Materials
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;
	using global::Rhino;
	using global::Rhino.Render;

	/// <summary>
	/// Provides an in-memory cache for the names of the Eltador materials currently in use.
	/// </summary>
	public class EltadorRenderMaterialNameCache : IEltadorRenderMaterialNameCache
	{
		private const string EltadorNameStamp = "Eltador";
		private readonly Dictionary<uint, Dictionary<Guid, string>> _cachedNames = new Dictionary<uint, Dictionary<Guid, string>>();

		/// <summary>
		/// It loads the Eltador materials of the document and stores them into the cache.
		/// </summary>
		public void Load(RhinoDoc document)
		{
			// Visited ids stop a child that is shared by several parents, or reached again through
			// the document list, from being walked twice. They also keep a cycle from recursing
			// forever.
			var visitedMaterials = new HashSet<Guid>();
			var takenNames = new Dictionary<Guid, string>();

			void RecordMaterialAndChildren(RenderMaterial renderMaterial)
			{
				if (visitedMaterials.Contains(renderMaterial.Id))
				{
					return;
				}

				if (IsEltadorDefaultName(renderMaterial.Name))
				{
					takenNames[renderMaterial.Id] = renderMaterial.Name;
				}

				visitedMaterials.Add(renderMaterial.Id);
				foreach (var child in renderMaterial.GetChildren<RenderMaterial>())
				{
					RecordMaterialAndChildren(child);
				}
			}

			// Run record procedure for all materials in this documents, which contains all, including children.
			foreach (var renderMaterial in document.RenderMaterials)
			{
				RecordMaterialAndChildren(renderMaterial);
			}

			// Replaces any previous map for this document rather than merging into it.
			_cachedNames[document.RuntimeSerialNumber] = takenNames;
		}

		/// <summary>
		/// Clears the cache for the given document by removing it.
		/// </summary>
		public void Clear(RhinoDoc document)
		{
			_cachedNames.Remove(document.RuntimeSerialNumber);
		}

		/// <summary>
		/// It returns a name that is not already used in the document by checking the cached names.
		/// </summary>
		public string GetNameProposal(RhinoDoc document)
		{
			// A document that was never loaded gets the bare stamp without any check of its
			// materials.
			if (!_cachedNames.ContainsKey(document.RuntimeSerialNumber))
			{
				return EltadorNameStamp;
			}

			var documentNumber = document.RuntimeSerialNumber;
			var namePostfix = 0;
			var result = GetDefaultNameWithPostfix(namePostfix);
			// Counts up until the name is free. With "Eltador" and "Eltador (1)" cached, the
			// loop tries both and returns "Eltador (2)". With only "Eltador (1)" taken, it
			// returns "Eltador" at once.
			while (_cachedNames[documentNumber].Values.Contains(result))
			{
				result = GetDefaultNameWithPostfix(++namePostfix);
			}

			return result;
		}

		/// <summary>
		/// Adds the Eltador material to the per document cache.
		/// If it is a default name, it will be added to the cache along with the document runtime serial number.
		/// </summary>
		public void Add(RhinoDoc document, EltadorRenderMaterial toBeAdded)
		{
			var name = toBeAdded.Name;
			var documentNumber = document.RuntimeSerialNumber;
			if (IsEltadorDefaultName(name))
			{
				if (_cachedNames.TryGetValue(documentNumber, out var nameDictionary))
				{
					nameDictionary.Remove(toBeAdded.Id);
				}
				else
				{
					// When the document is not cached yet, Load builds its map first, which the
					// next assignment then indexes.
					Load(document);
				}

				_cachedNames[documentNumber][toBeAdded.Id] = name;
			}
		}

		/// <summary>
		/// Removes the Eltador material from the per document cache.
		/// </summary>
		public void Remove(RhinoDoc document, EltadorRenderMaterial toBeRemoved)
		{
			var documentNumber = document.RuntimeSerialNumber;
			var materialId = toBeRemoved.Id;
			if (_cachedNames.TryGetValue(documentNumber, out var nameDictionary))
			{
				nameDictionary.Remove(materialId);
			}
		}

		/// <summary>
		/// Changes the cached info about the material by checking the name of the material.
		/// </summary>
		public void Change(RhinoDoc document, EltadorRenderMaterial toBeChanged)
		{
			var documentNumber = document.RuntimeSerialNumber;
			var name = toBeChanged.Name;
			if (IsEltadorDefaultName(name))
			{
				// As in Add, a document that is not cached yet is loaded first.
				if (!_cachedNames.ContainsKey(documentNumber))
				{
					Load(document);
				}

				// This will also handle the case, if the material is copyed and pasted
				_cachedNames[documentNumber][toBeChanged.Id] = name;
			}
			else
			{
				// A name that is no longer a default is dropped, which frees the old name for
				// future proposals.
				if (_cachedNames.TryGetValue(documentNumber, out var nameDictionary))
				{
					nameDictionary.Remove(toBeChanged.Id);
				}
			}
		}

		private static string GetDefaultNameWithPostfix(int namePostfix)
		{
			return namePostfix == 0
				? $"{EltadorNameStamp}"
				: $"{EltadorNameStamp} ({namePostfix})";
		}

		private static bool Match(string name, string[] possibleNames)
		{
			// The pattern accepts the stock name alone or followed by one space and a
			// parenthesised number. So "Eltador (12)" matches, while "Eltador(12)" and "Eltador
			// 2" do not. Null or empty names never match.
			return !string.IsNullOrEmpty(name) &&
			       possibleNames.Any(x => Regex.Match(name, "^" + x + "(\\ \\(\\d+\\))?$").Success);
		}

		private static bool IsEltadorDefaultName(string name)
		{
			return Match(name, new[]
			{
				EltadorNameStamp
			});
		}

		/// <summary>
		/// Checks if the name is a default of Eltador material or Rhino material.
		/// </summary>
		public static bool IsDefaultName(string name)
		{
			return Match(name, new[]
			{
				"Custom",
				"Double Sided",
				"Emission",
				"Gem",
				"Glass",
				"Metal",
				"Paint",
				"Physically Based",
				"Plaster",
				"Plastic",
				EltadorNameStamp
			});
		}
	}
}
