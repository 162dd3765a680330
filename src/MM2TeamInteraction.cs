namespace Moonmail2 {
	/// <summary>Locked 2v2 contract: seats 0-1 are team A, 2-3 are team B.</summary>
	public static class MM2TeamInteraction {
		/// <summary>
		/// Affects the shooter and opposing seats only; teammates never.
		/// </summary>
		public static bool ShotAffects(int shooter,int target,int teamSize)=>
			shooter==target || BlocksMovement(shooter,target,teamSize);

		public static bool BlocksMovement(int first,int second,int teamSize)=>
			teamSize>0 && first>=0 && second>=0 && first/teamSize!=second/teamSize;
	}
}
