/*
 * Keeps the list of playable race levels, grouped by environment, and answers lookups by id. The
 * constructor fills the list once. Two extra desert levels are added only in development builds,
 * and a shared instance is created lazily through Instance. Listing returns a copy, while GetLevel
 * scans for the first matching id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CarGame.Model
{
    public class LevelDescriptionRepository : ILevelDescriptionRepository
    {
        static LevelDescriptionRepository instance;

        List<LevelDescription> levels;

        /// <summary>
        /// The constructor is public, so besides the shared Instance a caller can build separate
        /// repositories, each with its own list.
        /// </summary>
        public LevelDescriptionRepository()
        {
            levels = new List<LevelDescription>();
            // Desert
            levels.Add(new LevelDescription("level_18", "Bumpy Roads", "desert"));
            levels.Add(new LevelDescription("level_17", "Dust Bowl", "desert"));
            levels.Add(new LevelDescription("level_16", "Rocket Cave", "desert"));
            levels.Add(new LevelDescription("level_15", "Thriller", "desert"));
            // Forest
            levels.Add(new LevelDescription("level_forest_06", "Big Air", "forest"));
            levels.Add(new LevelDescription("level_forest_13", "Pine Grove", "forest"));
            levels.Add(new LevelDescription("level_forest_10", "The Grotto", "forest"));
            levels.Add(new LevelDescription("level_forest_02", "Warm-up", "forest"));
            // Lofoten
            levels.Add(new LevelDescription("level_lofoten_05", "Arctic Challenge", "lofoten"));
            levels.Add(new LevelDescription("level_lofoten_02", "Arctic Raceway", "lofoten"));
            levels.Add(new LevelDescription("level_lofoten_03", "Coast Trail", "lofoten"));
            levels.Add(new LevelDescription("level_lofoten_01", "Dead End", "lofoten"));
            // Maya
            levels.Add(new LevelDescription("level_maya_05", "Jungle Trek", "maya"));
            levels.Add(new LevelDescription("level_maya_07", "Mayan Ruins", "maya"));
            levels.Add(new LevelDescription("level_maya_03", "Palm Hills", "maya"));

            // Checked once at construction, so these two levels are present or absent for the
            // whole lifetime of the instance.
            if(Debug.isDebugBuild)
            {
                levels.Add(new LevelDescription("level_short", "Short", "desert"));
                levels.Add(new LevelDescription("level_flat", "Flat", "desert"));
            }
        }

        /// <summary>
        /// Built on first read and reused afterwards.
        /// </summary>
        public static LevelDescriptionRepository Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LevelDescriptionRepository();
                }

                return instance;
            }
        }

        public List<LevelDescription> GetAllDescriptions()
        {
            // Copies the list so callers can reorder or filter it without touching the
            // repository's order.
            return new List<LevelDescription>(levels);
        }

        public LevelDescription GetLevel(string levelId)
        {
            // A linear scan using string equality that returns the first level with that id, or
            // LevelDescription.None when none matches.
            for (int i = 0; i < levels.Count; i++)
            {
                if (levels[i].Id == levelId)
                {
                    return levels[i];
                }
            }
            return LevelDescription.None;
        }
    }
}
