/*
 * Maps total XP to levels, progress within a level and rank names, using a table of cumulative XP
 * thresholds where entry i is the XP needed to reach level i + 1.
 */
using System;

namespace CarGame.Model
{
	public static class ExperiencePoints
	{
		public const int MaxLevel = 35;

		private static readonly int[] BaseXPForLevels = new int[] { 100, 450, 875, 1375,
			1925, 2525, 3200, 3925, 4700, 5525, 6400, 7325, 8300, 9325, 10400, 11500,
			12650, 13850, 15075, 16325, 17600, 18925, 20275, 21650, 23050, 24450, 25875,
			27325, 28800, 30300, 33320, 36490, 39810, 43280, 46900 };

		/// <summary>
		/// This returns the index of the first threshold above xp: xp 500 passes 100 and 450 and
		/// stops at 875, so the level is 2.
		/// </summary>
		public static int GetLevelForXP(int xp)
		{
			for (var i = 0; i < BaseXPForLevels.Length; ++i)
			{
				if (xp < BaseXPForLevels[i])
				{
					return i;
				}
			}
			return BaseXPForLevels.Length; // Got more XP than is needed to gain the max level
		}

		public static int GetBaseXPForLevel(int level)
		{
			// The level is clamped to 35 so the index stays inside the table; for level 2 it
			// returns 450.
			level = Math.Min(level, BaseXPForLevels.Length);
			return level == 0 ? 0 : BaseXPForLevels[level - 1];
		}

		public static bool HasReachedMaxLevel(int xp)
		{
			return xp >= BaseXPForLevels[BaseXPForLevels.Length - 1];
		}

		public static float GetProgressForCurrentLevel(int xp)
		{
			if (HasReachedMaxLevel(xp))
			{
				return 1.0f;
			}
			var level = GetLevelForXP(xp);
			var currentLevelBaseXP = GetBaseXPForLevel(level);
			var nextLevelBaseXp = GetBaseXPForLevel(level + 1) - 1;
			// For xp 500 this gives (500 - 450) / (874 - 450), about 0.118.
			return (xp - currentLevelBaseXP) / (float)(nextLevelBaseXp - currentLevelBaseXP);
		}

		public static void GetRelativePointsForLevel(int xp, out int current, out int total)
		{
			var level = GetLevelForXP(xp);
			var currentLevelBaseXP = GetBaseXPForLevel(level);
			// No 1 is subtracted here, so for xp 500 total is 425; at level 35 both bases clamp to
			// 46900 and total is 0.
			var nextLevelBaseXp = GetBaseXPForLevel(level + 1);
			current = xp - currentLevelBaseXP;
			total = nextLevelBaseXp - currentLevelBaseXP;
		}

		public static string GetRank(int level)
		{
			// Ranks change every five levels, and level 30 and above is Elite.
			if (level < 5)
			{
				return "Rookie";
			}
			if (level < 10)
			{
				return "Beginner";
			}
			if (level < 15)
			{
				return "Amateur";
			}
			if (level < 20)
			{
				return "Semi-Pro";
			}
			if (level < 25)
			{
				return "Pro";
			}
			if (level < 30)
			{
				return "Master";
			}
			return "Elite";
		}
	}
}
