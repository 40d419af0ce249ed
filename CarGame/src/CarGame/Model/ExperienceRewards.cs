/*
 * Maps each level to the product id unlocked there, and each product id back to its level.
 */
using System.Collections.Generic;

namespace CarGame.Model
{
	public static class ExperienceRewards
	{
		public const int PurchaseOnly = 99;

		/// <summary>
		/// The list has 36 entries, indices 0 through 35, one per level up to MaxLevel. Car entries
		/// share CarDescription.ProductIdPrefix, and wheel entries use the same prefix as
		/// WheelDescription.ProductId.
		/// </summary>
		private static readonly List<string> Rewards =
			new List<string>()
			{
				"com.brinerex.cargame.cars.car_tierra_01",
				"com.brinerex.cargame.cars.car_alameda_02",
				"com.brinerex.cargame.wheels.gt_one",
				"com.brinerex.cargame.cars.car_tierra_03",
				"com.brinerex.cargame.cars.car_tanner_02",
				"com.brinerex.cargame.cars.car_mesa_01",
				"com.brinerex.cargame.wheels.nova",
				"com.brinerex.cargame.cars.car_alameda_01",
				"com.brinerex.cargame.cars.car_instigator_01",
				"com.brinerex.cargame.wheels.nitro_ex",
				"com.brinerex.cargame.cars.car_mesa_02",
				"com.brinerex.cargame.cars.car_tierra_02",
				"com.brinerex.cargame.wheels.whitewall",
				"com.brinerex.cargame.cars.car_colonel_01",
				"com.brinerex.cargame.cars.car_mesa_03",
				"com.brinerex.cargame.wheels.bling",
				"com.brinerex.cargame.cars.car_colonel_02",
				"com.brinerex.cargame.cars.car_frosty_01",
				"com.brinerex.cargame.wheels.cruz",
				"com.brinerex.cargame.cars.car_instigator_02",
				"com.brinerex.cargame.wheels.cyclone",
				"com.brinerex.cargame.cars.car_instigator_03",
				"com.brinerex.cargame.cars.car_loco_01",
				"com.brinerex.cargame.wheels.spykes",
				"com.brinerex.cargame.cars.car_mojave_01",
				"com.brinerex.cargame.wheels.dollar",
				"com.brinerex.cargame.cars.car_loco_03",
				"com.brinerex.cargame.wheels.happy",
				"com.brinerex.cargame.cars.car_mojave_02",
				"com.brinerex.cargame.wheels.locomotive",
				"com.brinerex.cargame.cars.car_loco_02",
				"com.brinerex.cargame.wheels.fury",
				"com.brinerex.cargame.cars.car_sabre_01",
				"com.brinerex.cargame.cars.car_fido_01",
				"com.brinerex.cargame.wheels.rainbow",
				"com.brinerex.cargame.cars.car_bubbles_01"
			};

		public static string ForLevel(int level)
		{
			// A level outside 0–35 throws ArgumentOutOfRangeException from the list indexer.
			return Rewards[level];
		}

		public static int LevelFor(string productId)
		{
			// Only the first match counts; an id not in the list maps to PurchaseOnly (99), so it
			// is never reached by levelling.
			int level = Rewards.FindIndex(s => s == productId);
			return level != -1 ? level : PurchaseOnly;
		}
	}
}
