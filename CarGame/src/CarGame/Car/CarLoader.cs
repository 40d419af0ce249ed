using UnityEngine;

namespace CarGame.Car
{
	public static class CarLoader
	{
		public const float CarZPosition = 73f;
		
		/// <summary>
		/// Loads and instantiates the prefab of the car.
		/// </summary>
		/// <param name="carDescriptionId"> How is it called in the car description file.</param>
		/// <returns>The instantiated car.</returns>
		public static GameObject LoadCar(string carDescriptionId)
		{
			// The prefab must sit at Resources/Cars/<id>/<id>, so "car_alameda_02" loads
			// "Cars/car_alameda_02/car_alameda_02"; a missing prefab makes Instantiate fail on
			// null.
			GameObject carObject = GameObject.Instantiate(Resources.Load<GameObject>("Cars/" + carDescriptionId + "/" + carDescriptionId));
			return carObject;
		}
	}
}
