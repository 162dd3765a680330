/*
 * Loads a JSON resource listing installed arenas, carriers and cells on first use and answers
 * membership queries against it. Parse returns null unless the schema is 1 and all three arrays
 * are present. Current caches the result, including a failed load, so the resource is read and the
 * error logged at most once.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
	public static class MM2Selection78Content
	{
		public const string Resource = "MM2Selection78Installed";
		static bool read;
		static Index index;

		[Serializable]
		public sealed class Index
		{
			public int schema;
			public string[] arenas;
			public string[] carriers;
			public string[] cells;
		}

		public static Index Parse(string json)
		{
			try
			{
				Index value = JsonUtility.FromJson<Index>(json);
				if (value == null || value.schema != 1 || value.arenas == null || value.carriers == null ||
					value.cells == null) return null;
				return value;
			}
			catch (Exception)
			{
				return null;
			}
		}

		static Index Current
		{
			get
			{
				if (!read)
				{
					// Set before loading so that a missing or invalid asset is not retried on
					// every query.
					read = true;
					TextAsset asset = Resources.Load<TextAsset>(Resource);
					index = asset != null ? Parse(asset.text) : null;
					if (asset != null) Resources.UnloadAsset(asset);
					if (index == null) Debug.LogError("Moon Mail installed selection metadata is missing or invalid. Reinstall this build.");
				}
				return index;
			}
		}

		public static bool Arena(string id) { return Current != null && Array.IndexOf(Current.arenas, id) >= 0; }
		public static bool Carrier(CarrierKind kind) { return Current != null && Array.IndexOf(Current.carriers, kind.ToString()) >= 0; }
		public static bool Cell(string arena, MM2TerrainKind kind)
		{
			// When the suite cell is not installed, only the Standard kind counts as available and
			// the index is not consulted.
			if (!MM2ArenaCatalog.SuiteCellInstalled(MM2TerrainSelection.CellId(arena, kind))) return kind == MM2TerrainKind.Standard;
			return Current != null && Array.IndexOf(Current.cells, MM2TerrainSelection.CellId(arena, kind)) >= 0;
		}
	}
}
