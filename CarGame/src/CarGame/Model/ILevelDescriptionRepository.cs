/*
 * Contract that looks up a level description by its level id string.
 */
namespace CarGame.Model
{
    public interface ILevelDescriptionRepository
    {
        LevelDescription GetLevel(string levelId);
    }
}
