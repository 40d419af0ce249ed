/*
 * Describes a car by name, skin, id and engine sound.
 */
namespace CarGame.Model
{
	public struct CarDescription
	{
		public string CarName;
		public string CarSkin;
		public string Id;
		public string EngineSound;
		/// <summary>
		/// ProductId is rebuilt on every read by joining the shared prefix and Id.
		/// </summary>
		public string ProductId { get { return ProductIdPrefix + Id; } }

		public static readonly CarDescription None = new CarDescription(string.Empty, string.Empty, string.Empty, string.Empty);
		public static readonly string ProductIdPrefix = "com.brinerex.cargame.cars.";

		public CarDescription(string carName, string carSkin, string id, string engineSound)
		{
			CarName = carName;
			CarSkin = carSkin;
			Id = id;
			EngineSound = engineSound;
		}
	}
}
