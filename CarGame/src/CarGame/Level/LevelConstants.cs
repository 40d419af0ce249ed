/*
 * Shared constants for level scale, power-up keys, a physics layer and a z offset.
 */
namespace CarGame.Level
{
    public static class LevelConstants
    {
        /// <summary>
        /// 112 pixels per meter is four times the Cocos2D value of 28.
        /// </summary>
        public const float PixelsPerMeter = 112.0f;
        public const float Cocos2DPixelsPerMeter = 28.0f;

        public const string PowerUpRocket = "rocket";
        public const string PowerUpNitro = "nitro";
        public const string PowerUpPickupableRocket = "pickupable_rocket";
        public const string PowerUpPickupableNitro = "pickupable_nitro";

        public const int WheelStopLayer = 14;

        public const int LevelZOffset = 100;
    }
}
