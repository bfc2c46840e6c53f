/*
 * Holds sixteen serialized chest reward tables and packs boolean chance flags into 32-bit integers
 * and reads them back. CompressedInts stores flag i in bit i % 32 of integer i / 32.
 * CheckChestChance reads bit index % 32 of integer index / 32, wrapping over the list length so
 * that any non-negative index lands on some bit.
 */
using System.Collections.Generic;
using CodeStage.AntiCheat.ObscuredTypes;
using UnityEngine;

public class ChestRandomizationManager : MonoBehaviour {

	[System.Serializable]
	public class ChestDef {
		public float partChance;
		public int goldMin;
		public int goldMax;
		public int premiumMin;
		public int premiumMax;
	}

	public ChestDef woodenChest  = new ChestDef();
	public ChestDef bronzeChest  = new ChestDef();
	public ChestDef silverChest  = new ChestDef();
	public ChestDef goldChest    = new ChestDef();

	public ChestDef woodenChestBoosted  = new ChestDef();
	public ChestDef bronzeChestBoosted  = new ChestDef();
	public ChestDef silverChestBoosted  = new ChestDef();
	public ChestDef goldChestBoosted    = new ChestDef();


	public ChestDef bestWoodenChest  = new ChestDef();
	public ChestDef bestBronzeChest  = new ChestDef();
	public ChestDef bestSilverChest  = new ChestDef();
	public ChestDef bestGoldChest    = new ChestDef();

	public ChestDef bestWoodenChestBoosted  = new ChestDef();
	public ChestDef bestBronzeChestBoosted  = new ChestDef();
	public ChestDef bestSilverChestBoosted  = new ChestDef();
	public ChestDef bestGoldChestBoosted    = new ChestDef();


	/// <summary>
	/// For example, with two integers, index 40 reads bit 8 of ints[1], and index 70 wraps around
	/// to bit 6 of ints[0]. An empty list logs an error and returns false.
	/// </summary>
	public static bool CheckChestChance(int index, List<ObscuredInt> ints) {
		if(ints.Count == 0) {
			Debug.LogError("Chest chance list is empty");
			return false;
		}

		int a = (index / 32) % ints.Count;
		int b = index % 32;

		var list = (int)ints[a];
		if ((list & (1 << b)) != 0)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Starts with one zero integer, so an empty list returns a single 0.
	/// </summary>
	public static List<int> CompressedInts(List<bool> bits) {
		List<int> ints = new List<int>();

		ints.Add(0);
		int count = 0;

		for (int i = 0; i < bits.Count; i++) {
			if(bits[i]) {
				ints[ints.Count - 1] |= (1 << (count));
			}
			count++;

			// A new integer is added only when more flags follow. So 32 flags give one integer,
			// while 33 flags give two, with the 33rd flag in bit 0 of the second.
			if(count % 32 == 0 && (i < (bits.Count - 1))) {
				count = 0;
				ints.Add(0);
			}
		}

		return ints;
	}

}
