/*
 * Stores the fixed set of custom wheel options and finds them by product id. A private constructor
 * fills the list in display order, and Instance creates the single shared repository on first use.
 * Lookups return WheelDescription.None when no wheel matches, and listing hands out a copy.
 */
using System.Collections.Generic;

namespace CarGame.Model
{
    public class WheelDescriptionRepository
    {
        private static WheelDescriptionRepository instance;

        private readonly List<WheelDescription> customWheels;
        /// <summary>
        /// Only the first entry supplies a third argument; the rest pass null for both trailing
        /// values.
        /// </summary>
        private WheelDescriptionRepository()
        {
            customWheels = new List<WheelDescription>();
            customWheels.Add(new WheelDescription("gt_one", "GT One", "wheel_gtone", null));
            customWheels.Add(new WheelDescription("nova", "Nova", null, null));
            customWheels.Add(new WheelDescription("nitro_ex", "Nitro EX", null, null));
            customWheels.Add(new WheelDescription("whitewall", "Whitewall", null, null));
            customWheels.Add(new WheelDescription("bling", "Bling", null, null));
            customWheels.Add(new WheelDescription("cruz", "Cruz", null, null));
            customWheels.Add(new WheelDescription("cyclone", "Cyclone", null, null));
            customWheels.Add(new WheelDescription("spykes", "Spykes", null, null));
            customWheels.Add(new WheelDescription("dollar", "Dollar", null, null));
            customWheels.Add(new WheelDescription("happy", "Happy", null, null));
            customWheels.Add(new WheelDescription("locomotive", "Locomotive", null, null));
            customWheels.Add(new WheelDescription("fury", "Fury", null, null));
            customWheels.Add(new WheelDescription("rainbow", "Rainbow", null, null));
        }

        /// <summary>
        /// Created on first access and reused for every later call.
        /// </summary>
        public static WheelDescriptionRepository Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new WheelDescriptionRepository();
                }

                return instance;
            }
        }

        public WheelDescription GetWheelDescription(string id)
        {
            // Compares each wheel's ProductId with id and takes the first match, so each wheel's
            // ProductId must be non-null.
            int index = customWheels.FindIndex(wheelDescription => wheelDescription.ProductId.Equals(id));
            return index == -1 ? WheelDescription.None : customWheels[index];
        }

        public List<WheelDescription> GetAllDescriptions()
        {
            // Returns a new list so callers cannot add or remove wheels from the repository.
            return new List<WheelDescription>(customWheels);
        }
    }
}
