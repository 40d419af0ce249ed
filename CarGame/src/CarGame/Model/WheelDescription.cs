/*
 * Describes a wheel product and the sprites drawn for its front and rear wheels.
 */
namespace CarGame.Model
{
	public struct WheelDescription
	{
		public string ProductId;
		public string Name;
		public string FrontWheelSprite;
		public string RearWheelSprite;

		public static readonly WheelDescription None = new WheelDescription(string.Empty, string.Empty, null, null);

		/// <summary>
		/// With only a short id such as "cruz", ProductId gets the wheels prefix and both sprites
		/// become "wheel_cruz". A rear sprite that is not given copies the front.
		/// </summary>
		public WheelDescription(string shortId, string name, string frontWheelSprite = null, string rearWheelSprite = null)
		{
			ProductId = "com.brinerex.cargame.wheels." + shortId;
			Name = name;

			if (frontWheelSprite == null)
			{
				frontWheelSprite = string.Format("wheel_{0}", shortId);
			}
			if (rearWheelSprite == null)
			{
				rearWheelSprite = frontWheelSprite;
			}
			FrontWheelSprite = frontWheelSprite;
			RearWheelSprite = rearWheelSprite;
		}
	}
}
