/*
 * Maps arena ids to display labels and Resources paths, and loads an arena's four textures and
 * terrain height profile into a Bundle, rejecting it with a reason when anything is missing or out
 * of range. The saved choice is read from PlayerPrefs and falls back to the classic arena when
 * unknown. Suite registration checks are cached per cell id until ForgetSuiteAvailability clears
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
	/// <summary>
	/// The registry and exact resource paths for every lunar arena arrangement.
	/// Arrangements with missing or malformed resources are rejected by the loader.
	/// </summary>
	public static class MM2ArenaCatalog
	{
		public const string Classic = "classic";
		public const string PreferenceKey = "Moonmail2.Arena.v1";

		public static readonly string[] Ids = new string[] {
			"classic", "lunar-bauhaus-v2", "lunar-brutalist-v2", "lunar-turquoise",
			"lunar-purple", "lunar-polar", "lunar-copper", "lunar-glass", "lunar-deco"
		};
		public static readonly string[] PublicIds = new string[] {
			"lunar-turquoise", "lunar-purple", "lunar-polar", "lunar-glass", "lunar-bauhaus-v2", "lunar-brutalist-v2"
		};

		public static readonly string[] RetiredIds = new string[] { "lunar-copper", "lunar-deco" };

		/// <summary>
		/// Parallel to Ids by index, so Label depends on both arrays keeping the same length and
		/// order.
		/// </summary>
		private static readonly string[] Names = new string[] {
			"Classic / Turquoise Moon", "Bauhaus / Primary Quarry", "Brutalism / Blacksite Nine",
			"Blue / Turquoise Quarry", "Purple / Violet Freight Pit", "Polar / Blueglass Bore",
			"Copper / Sunforge", "Glass / Silica Works", "Gold / Parcel Accelerator"
		};

		[Serializable]
		private sealed class Profile { public float[] heights; }
		public static bool Public(string id) { return Array.IndexOf(PublicIds, id) >= 0; }
		public static bool Retired(string id) { return Array.IndexOf(RetiredIds, id) >= 0; }

		public sealed class Bundle
		{
			public string id;
			public Texture2D facade, crust, soil, spaceport;
			public float[] heights;
		}

		private static readonly Dictionary<string, bool> suiteInstalled = new Dictionary<string, bool>();
		public const string SuiteRoot = "ArenaSuite/";

		public static bool SuiteCellInstalled(string cellId)
		{
			if (string.IsNullOrEmpty(cellId)) return false;
			bool cached;
			if (suiteInstalled.TryGetValue(cellId, out cached)) return cached;
			var reg = Resources.Load<TextAsset>(SuiteRoot + cellId + "/registration");
			// Spaces are stripped before matching, so "cellId": "x" also matches, but the id must
			// appear exactly as the quoted value.
			bool ok = reg != null && reg.text.Replace(" ", "").Contains("\"cellId\":\"" + cellId + "\"");
			// Failures are cached as well, so a registration added later stays unseen until
			// ForgetSuiteAvailability runs.
			suiteInstalled[cellId] = ok;
			return ok;
		}

		public static bool SuiteCellInstalled(string arenaId, MM2TerrainKind kind)
		{
			return MM2TerrainSelection.SuiteAvailable(arenaId, kind);
		}

		public static void ForgetSuiteAvailability() { suiteInstalled.Clear(); }

		public static bool Known(string id) { return Array.IndexOf(Ids, id) >= 0; }
		public static string Label(string id) { int i = Array.IndexOf(Ids,id); return i>=0 ? Names[i] : id; }
		/// <summary>
		/// Classic assets sit at the Resources root, while for example "lunar-polar" with "Crust"
		/// resolves to "Arenas/lunar-polar/Crust"; an unknown id throws instead of building a path.
		/// </summary>
		public static string PathFor(string id, string asset)
		{ if (!Known(id)) throw new ArgumentException("Unknown Moonmail2 arena: " + id); return id==Classic ? asset : "Arenas/"+id+"/"+asset; }

		/// <summary>Reads and validates the globally saved selection.</summary>
		public static string SavedSelection()
		{
			string id = PlayerPrefs.GetString(PreferenceKey, Classic);
			return Known(id) ? id : Classic;
		}

		/// <summary>
		/// Classic and retired ids are not public, so they map to the first public id,
		/// "lunar-turquoise".
		/// </summary>
		public static string PublicSelection(string id)
		{ return Public(id) ? id : PublicIds[0]; }

		public static bool TryLoad(string id, out Bundle bundle, out string reason)
		{
			bundle = null; reason = "";
			if (!Known(id)) { reason = "Unknown arena ID: " + id; return false; }
			var b = new Bundle { id = id };
			b.facade = Resources.Load<Texture2D>(PathFor(id, "TerrainFacade"));
			b.crust  = Resources.Load<Texture2D>(PathFor(id, "Crust"));
			b.soil   = Resources.Load<Texture2D>(PathFor(id, "Soil"));
			b.spaceport = Resources.Load<Texture2D>(PathFor(id, "Spaceport"));
			var json = Resources.Load<TextAsset>(PathFor(id, "TerrainProfile"));
			// Every missing asset is gathered before failing, giving a reason such as "Missing:
			// Crust, TerrainProfile".
			foreach (var pair in new[] { ("TerrainFacade", (UnityEngine.Object)b.facade), ("Crust", b.crust), ("Soil", b.soil), ("Spaceport", b.spaceport), ("TerrainProfile", json) })
				if (pair.Item2 == null) reason += (reason.Length==0 ? "Missing: " : ", ") + pair.Item1;
			if (reason.Length > 0) return false;
			// JSON without a heights field yields null here, which the length check below rejects.
			try { b.heights = JsonUtility.FromJson<Profile>(json.text)?.heights; }
			catch (Exception e) { reason = "Invalid TerrainProfile: " + e.Message; return false; }
			if (b.heights == null || b.heights.Length != 385) { reason = "TerrainProfile requires 385 heights."; return false; }
			// A single non-finite or out-of-range value rejects the whole profile, and bundle
			// stays null.
			foreach (var v in b.heights) if (float.IsNaN(v) || float.IsInfinity(v) || v < -5f || v > 13f) { reason = "TerrainProfile heights must be finite in -5..13."; return false; }
			bundle = b; return true;
		}
	}
}
