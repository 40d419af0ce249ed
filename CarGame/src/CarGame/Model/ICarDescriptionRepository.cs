/*
 * Contract that looks up a car description by car name and skin name.
 */
namespace CarGame.Model
{
    public interface ICarDescriptionRepository
    {
        CarDescription GetDescription(string carName, string skinName);
    }
}
