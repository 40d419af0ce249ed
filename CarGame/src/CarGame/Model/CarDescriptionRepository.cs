/*
 * Holds the fixed catalogue of car models, skins and engine sounds, and answers lookups and
 * unlock-aware listings over it. The single shared instance comes from Instance, whose first use
 * runs the constructor that fills both the car list and the engine-sound table. Lookups scan the
 * list and return CarDescription.None when nothing matches. IsUnlocked combines store purchases
 * with experience levels, and GetAllSortedForUserLevel uses it to put every unlocked car ahead of
 * the locked ones.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CarGame.Model
{
    public class CarDescriptionRepository : ICarDescriptionRepository
    {
        /// <summary>
        /// Stays null until the first read of Instance, then keeps the one repository every caller
        /// shares.
        /// </summary>
        static CarDescriptionRepository instance;

        /// <summary>
        /// Kept in declaration order, which is the order GetAll returns and the order lookups scan.
        /// </summary>
        List<CarDescription> carDescriptions;
        /// <summary>
        /// Keyed by the exact engine-event string stored on each car description.
        /// </summary>
        Dictionary<string, float> engineSoundSustainPoint;

        /// <summary>
        /// The constructor is private, so Instance is the only way to get a repository.
        /// GetDescription matches on name plus skin and takes the first hit, so each name and skin
        /// pair should appear only once.
        /// </summary>
        CarDescriptionRepository()
        {
            carDescriptions = new List<CarDescription>();

            carDescriptions.Add(new CarDescription("Tierra", "Blue", "car_tierra_01", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));
            carDescriptions.Add(new CarDescription("Tierra", "Red", "car_tierra_02", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));
            carDescriptions.Add(new CarDescription("Tierra", "Green", "car_tierra_03", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));

            carDescriptions.Add(new CarDescription("Instigator", "Blue", "car_instigator_01", "event:/Engines/AmMuscleV8/AmMuscleV8_13"));
            carDescriptions.Add(new CarDescription("Instigator", "Red", "car_instigator_02", "event:/Engines/AmMuscleV8/AmMuscleV8_13"));
            carDescriptions.Add(new CarDescription("Instigator", "Purple", "car_instigator_03", "event:/Engines/AmMuscleV8/AmMuscleV8_13"));

            carDescriptions.Add(new CarDescription("Loco", "Green", "car_loco_01", "event:/Engines/AmMuscleV8/AmMuscleV8_13"));
            carDescriptions.Add(new CarDescription("Loco", "Black", "car_loco_02", "event:/Engines/AmMuscleV8/AmMuscleV8_13"));
            carDescriptions.Add(new CarDescription("Loco", "Pink", "car_loco_03", "event:/Engines/AmMuscleV8/AmMuscleV8_13"));

            carDescriptions.Add(new CarDescription("Hercules", "Yellow", "car_hercules_01", "event:/Engines/Diesel_Dump_Truck/Diesel_Dump_Truck"));

            carDescriptions.Add(new CarDescription("Alameda", "Brown", "car_alameda_01", "event:/Engines/Buggy/Buggy"));
            carDescriptions.Add(new CarDescription("Alameda", "Yellow", "car_alameda_02", "event:/Engines/Buggy/Buggy"));

            carDescriptions.Add(new CarDescription("Mojave", "Green", "car_mojave_01", "event:/Engines/BajaTruck/BajaTruck"));
            carDescriptions.Add(new CarDescription("Mojave", "Black", "car_mojave_02", "event:/Engines/BajaTruck/BajaTruck"));

            carDescriptions.Add(new CarDescription("Governor", "Black", "car_governor_01", "event:/Engines/BajaTruck/BajaTruck_SC"));
            carDescriptions.Add(new CarDescription("Governor", "Orange", "car_governor_02", "event:/Engines/BajaTruck/BajaTruck_SC"));
            carDescriptions.Add(new CarDescription("Governor", "Purple", "car_governor_03", "event:/Engines/BajaTruck/BajaTruck_SC"));

            carDescriptions.Add(new CarDescription("Chromer", "Chrome", "car_chromer_01", "event:/Engines/AmMuscleV8/AmMuscleV8_13"));

            carDescriptions.Add(new CarDescription("Tanner", "Grey", "car_tanner_01", "event:/Engines/BajaTruck/BajaTruck_SC"));
            carDescriptions.Add(new CarDescription("Tanner", "Hippie", "car_tanner_02", "event:/Engines/BajaTruck/BajaTruck_SC"));
            carDescriptions.Add(new CarDescription("Tanner", "Skull", "car_tanner_03", "event:/Engines/BajaTruck/BajaTruck_SC"));

            carDescriptions.Add(new CarDescription("Mesa", "Blue", "car_mesa_01", "event:/Engines/Buggy/Buggy"));
            carDescriptions.Add(new CarDescription("Mesa", "Yellow", "car_mesa_02", "event:/Engines/Buggy/Buggy"));
            carDescriptions.Add(new CarDescription("Mesa", "Red", "car_mesa_03", "event:/Engines/Buggy/Buggy"));

            carDescriptions.Add(new CarDescription("Enforcer", "Black", "car_enforcer_01", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));
            carDescriptions.Add(new CarDescription("Enforcer", "White", "car_enforcer_02", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));

            carDescriptions.Add(new CarDescription("Panther", "Red", "car_panther_01", "event:/Engines/BajaTruck/BajaTruck_SC"));
            carDescriptions.Add(new CarDescription("Panther", "Purple", "car_panther_02", "event:/Engines/BajaTruck/BajaTruck_SC"));
            carDescriptions.Add(new CarDescription("Panther", "Black", "car_panther_03", "event:/Engines/BajaTruck/BajaTruck_SC"));

            carDescriptions.Add(new CarDescription("Colonel", "Beige", "car_colonel_01", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));
            carDescriptions.Add(new CarDescription("Colonel", "Green", "car_colonel_02", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));

            carDescriptions.Add(new CarDescription("Frosty", "Pink", "car_frosty_01", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));

            carDescriptions.Add(new CarDescription("Buster", "Flames", "car_buster_01", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));

            carDescriptions.Add(new CarDescription("Bubbles", "Flames", "car_bubbles_01", "event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples"));

            carDescriptions.Add(new CarDescription("Fido", "Fur", "car_fido_01", "event:/Engines/BajaTruck/BajaTruck_SC"));

            carDescriptions.Add(new CarDescription("Sabre", "Flames", "car_sabre_01", "event:/Engines/AmMuscleV8/AmMuscleV8_13"));

            //sustain points for engine sounds
            engineSoundSustainPoint = new Dictionary<string, float>();
            // Dictionary.Add throws on a repeated key, so each engine event may be listed only
            // once. Each of the six event strings used by the cars above has an entry here, so
            // every shown car resolves in GetSustainPointForEngineSound.
            engineSoundSustainPoint.Add("event:/Engines/Buggy/Buggy", 2.675f);
            engineSoundSustainPoint.Add("event:/Engines/Diesel_Dump_Truck/Diesel_Dump_Truck", 2.200f);
            engineSoundSustainPoint.Add("event:/Engines/AmMuscleV8/AmMuscleV8_8_Samples", 3.469f);
            engineSoundSustainPoint.Add("event:/Engines/AmMuscleV8/AmMuscleV8_13", 3.469f);
            engineSoundSustainPoint.Add("event:/Engines/BajaTruck/BajaTruck", 2.550f);
            engineSoundSustainPoint.Add("event:/Engines/BajaTruck/BajaTruck_SC", 2.550f);
        }

        /// <summary>
        /// Creates the repository on the first read and returns that same object on every later
        /// read.
        /// </summary>
        public static CarDescriptionRepository Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new CarDescriptionRepository();
                }

                return instance;
            }
        }

        /// <summary>
        /// The checks short-circuit in order: owning all content, then owning this product, then
        /// level. ExperienceRewards.LevelFor is reached only when neither purchase applies. For
        /// example, a car whose level is 5 is unlocked for a user at level 5 but locked at level 4
        /// unless bought.
        /// </summary>
        public static bool IsUnlocked(string productId, int userLevel)
        {
            return
                Store.Instance.HasPurchasedAllContent()
                || Store.Instance.HasPurchased(productId)
                || ExperienceRewards.LevelFor(productId) <= userLevel;
        }

        /// <summary>
        /// Both names are compared with string.Equals, so neither may be null.
        /// </summary>
        public CarDescription GetDescription(string carName, string skinName)
        {
            System.Predicate<CarDescription> match = delegate(CarDescription carDescription)
            {
                return carName.Equals(carDescription.CarName) && skinName.Equals(carDescription.CarSkin);
            };
            // Exists and Find each scan the list, and Find returns the first match. A miss is
            // logged as an error rather than thrown, and callers receive CarDescription.None.
            if (carDescriptions.Exists(match))
            {
                return carDescriptions.Find(match);
            }
            else
            {
                Debug.LogErrorFormat("CarDescriptionRepository: No car definition found for {0} {1}", carName, skinName);
                return CarDescription.None;
            }
        }

        /// <summary>
        /// Returns the repository's own list rather than a copy, so anything a caller adds or
        /// removes changes the catalogue for everyone.
        /// </summary>
        public List<CarDescription> GetAll()
        {
            return carDescriptions;
        }

        public CarDescription GetDescriptionWithId(string id)
        {
            // Takes the first car whose Id equals id; id itself must be non-null.
            int index = carDescriptions.FindIndex(car => id.Equals(car.Id));
            return index == -1 ? CarDescription.None : carDescriptions[index];
        }

        public CarDescription GetDescriptionWithProductId(string productId)
        {
            // Only strings that begin with the prefix are looked up, using the remainder as the
            // car Id. With a prefix P, the input "P" + "x" looks up "x", while any other string
            // returns None without a search.
            if(productId.StartsWith(CarDescription.ProductIdPrefix))
            {
                return GetDescriptionWithId(productId.Substring(CarDescription.ProductIdPrefix.Length));
            }

            return CarDescription.None;
        }
        
        public float GetSustainPointForEngineSound(string engineSound)
        {
            // The dictionary indexer throws KeyNotFoundException for an event string that has no
            // entry.
            return engineSoundSustainPoint[engineSound];
        }

        public IList<CarDescription> GetAllSortedForUserLevel(int userLevel)
        {
            // Builds a new list each call. The sort key is 0 for unlocked cars and the required
            // level otherwise. For example, at user level 3, unowned cars needing levels 7 and 4
            // get keys 7 and 4, so they follow every unlocked car with the level-4 car first.
            // Equal keys are ordered by car name, then by skin.
            return
                carDescriptions
                    .OrderBy(car =>
                    {
                        int requiredLevel = ExperienceRewards.LevelFor(car.ProductId);
                        return IsUnlocked(car.ProductId, userLevel) ? 0 : requiredLevel;
                    })
                    .ThenBy(car => car.CarName)
                    .ThenBy(car => car.CarSkin)
                    .ToList();
        }
    }
}
