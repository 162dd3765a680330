/*
 * Overwrites the spawn positions of a terrain registration with fixed values from a lookup table.
 * This happens only when the active spacing option is Uniform30 and the registration's play scale
 * is exactly 0.7. Fits maps cell id, side and slot to an x, y pair. Apply walks the registration's
 * spawns and replaces x and y for each one that has an entry. HasFit reports whether a cell id
 * appears in the table at all.
 */
using UnityEngine;
using Moonmail2;

namespace Moonmail2 {
/// <summary>
/// Applies the authored 0.7 play-scale spawn fits to a terrain registration.
/// </summary>
public static class MM2TerrainExpansion67 {
	/// <summary>
	/// Spawn fits keyed by the exact registration cell id, side and slot.
	/// </summary>
	public static readonly MM2ArenaSuiteData.SpawnFitTable Fits =
		new MM2ArenaSuiteData.SpawnFitTable {
			{ "lunar-turquoise--bowl", 0, 0, 2.389665f, 6.125f },
			{ "lunar-turquoise--bowl", 0, 1, 12.75866f, 3.36875f },
			{ "lunar-turquoise--bowl", 1, 0, 31.21033f, 6.125f },
			{ "lunar-turquoise--bowl", 1, 1, 20.84134f, 3.36875f },
			{ "lunar-polar--twin-peaks", 0, 0, 2.389665f, 3.5f },
			{ "lunar-polar--twin-peaks", 0, 1, 13.39706f, 3.71875f },
			{ "lunar-polar--twin-peaks", 1, 0, 31.21033f, 3.5f },
			{ "lunar-polar--twin-peaks", 1, 1, 20.20294f, 3.71875f },
			{ "lunar-purple--staggered-terraces", 0, 0, 2.678623f, 6.25625f },
			{ "lunar-purple--staggered-terraces", 0, 1, 10.40666f, 4.33125f },
			{ "lunar-purple--staggered-terraces", 1, 0, 30.92138f, 6.25625f },
			{ "lunar-purple--staggered-terraces", 1, 1, 23.19334f, 4.33125f },
			{ "lunar-turquoise--rolling-hills", 0, 0, 4.472857f, 3.19375f },
			{ "lunar-turquoise--rolling-hills", 0, 1, 12.72506f, 3.19375f },
			{ "lunar-turquoise--rolling-hills", 1, 0, 29.12714f, 3.19375f },
			{ "lunar-turquoise--rolling-hills", 1, 1, 20.87494f, 3.19375f },
			{ "lunar-bauhaus-v2--quarry", 0, 0, 2.510624f, 6.78125f },
			{ "lunar-bauhaus-v2--quarry", 0, 1, 10.07066f, 4.9f },
			{ "lunar-bauhaus-v2--quarry", 1, 0, 31.08937f, 6.78125f },
			{ "lunar-bauhaus-v2--quarry", 1, 1, 23.52934f, 4.9f },
			{ "lunar-brutalist-v2--broken-causeway", 0, 0, 5.198617f, 5.11875f },
			{ "lunar-brutalist-v2--broken-causeway", 0, 1, 13.09466f, 5.11875f },
			{ "lunar-brutalist-v2--broken-causeway", 1, 0, 28.40138f, 5.11875f },
			{ "lunar-brutalist-v2--broken-causeway", 1, 1, 20.50534f, 5.11875f },
			{ "lunar-purple--open-courtyard", 0, 0, 3.35062f, 3.28125f },
			{ "lunar-purple--open-courtyard", 0, 1, 12.29841f, 3.28125f },
			{ "lunar-purple--open-courtyard", 1, 0, 30.24938f, 3.28125f },
			{ "lunar-purple--open-courtyard", 1, 1, 21.30159f, 3.28125f },
		};

	/// <summary>
	/// In the table, side 0 and side 1 x values for the same slot sum to about 33.6; for example,
	/// 2.389665 + 31.21033 = 33.599995.
	/// </summary>
	public static void Apply(MM2ArenaSuiteData.Registration d) {
		// playScale must equal the float 0.7f exactly; any other value, including nearby ones,
		// leaves every spawn untouched.
		if (MM2Spacing.Active != MM2SpacingOption.Uniform30 || d.playScale != 0.7f)
			return;
		foreach (var spawn in d.spawns) {
			MM2ArenaSuiteData.Spawn v;
			// A spawn with no matching cell, side and slot keeps its current position.
			if (!Fits.TryGet(d.cellId, spawn.side, spawn.slot, out v)) continue;
			// Spawn members are assigned through the foreach variable, which C# allows only for a
			// reference type, so the change lands in d.spawns.
			spawn.x = v.x;
			spawn.y = v.y;
		}
	}

	/// <summary>
	/// This is a linear scan with string equality over cell names only; it ignores side, slot,
	/// spacing option and play scale, so true does not mean Apply will change anything.
	/// </summary>
	public static bool HasFit(string cellId) {
		foreach (var cellName in Fits.Cells)
			if (cellName == cellId) return true;
		return false;
	}
}
}
