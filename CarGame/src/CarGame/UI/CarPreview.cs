using CarGame.Car;
using CarGame.Model;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.UI
{
    /// <summary>
    /// Shows a car with its body and wheel sprites, taken from the car's prefab, and optionally
    /// with other wheels from the scene's WheelContainer.
    /// </summary>
    public class CarPreview : MonoBehaviour
    {
        /// <summary>
        /// The turn about the vertical axis that gives a 3D preview its perspective; it shows
        /// where the canvas is rendered by a camera.
        /// </summary>
        private const float PerspectiveAngle = -20f;

        public Image CarBodyImage;
        public Image FrontWheelImage;
        public Image RearWheelImage;

        /// <summary>
        /// Product id of the wheels that UpdatePreview puts on the car. An id of no custom wheel,
        /// such as the default wheels' id, shows the car's own wheels.
        /// </summary>
        public string WheelDescriptionId;

        private Sprite defaultFrontWheelSprite;
        private Sprite defaultRearWheelSprite;

        /// <summary>
        /// Shows the car with its own wheels, flat or turned in perspective, and returns the sprite
        /// name of its own (rear) wheel, as the wheel menu names wheels.
        /// </summary>
        public string ChooseCar(string carId, bool make3D = false)
        {
            var carPrefab = Resources.Load<GameObject>("Cars/" + carId + "/" + carId);
            var carControl = carPrefab.GetComponentInChildren<CarControl>(true);

            CarBodyImage.sprite = carControl.GetComponentInChildren<SpriteRenderer>(true).sprite;
            defaultFrontWheelSprite = carControl.FrontWheelBody.GetComponentInChildren<SpriteRenderer>(true).sprite;
            defaultRearWheelSprite = carControl.RearWheelBody.GetComponentInChildren<SpriteRenderer>(true).sprite;
            FrontWheelImage.sprite = defaultFrontWheelSprite;
            RearWheelImage.sprite = defaultRearWheelSprite;

            transform.localRotation = make3D ? Quaternion.Euler(0f, PerspectiveAngle, 0f) : Quaternion.identity;

            return defaultRearWheelSprite.name;
        }

        /// <summary>
        /// Puts the wheels of WheelDescriptionId on the chosen car, or its own wheels when the id
        /// names no custom wheel.
        /// </summary>
        public void UpdatePreview()
        {
            var wheelDescription = WheelDescriptionRepository.Instance.GetWheelDescription(WheelDescriptionId);
            if (wheelDescription.Equals(WheelDescription.None))
            {
                FrontWheelImage.sprite = defaultFrontWheelSprite;
                RearWheelImage.sprite = defaultRearWheelSprite;
                return;
            }

            var wheelContainer = FindObjectOfType<WheelContainer>();
            FrontWheelImage.sprite = wheelContainer.GetWheelBySpriteName(wheelDescription.FrontWheelSprite);
            RearWheelImage.sprite = wheelContainer.GetWheelBySpriteName(wheelDescription.RearWheelSprite);
        }
    }
}
