/*
 * Loads a scenery prefab from Resources on start, with an "-ipad" name variant on large tablets,
 * then parents it here and passes on the vertical offset.
 */
using UnityEngine;
using CarGame.Level;
using CarGame.Rendering;

namespace CarGame.Level
{
	public class SceneryLoader : MonoBehaviour
	{
		public string SceneryName;
		public float VerticalOffset;

		public void Start()
		{
			var sceneryName = Device.IsLargeTablet ? string.Format("{0}-ipad", SceneryName) : SceneryName;
			var sceneryResource = Resources.Load<GameObject>(string.Format("Sceneries/{0}", sceneryName));

			var scenery = Instantiate<GameObject>(sceneryResource);
			// Passing false keeps the prefab's local transform, so it is not adjusted to hold its
			// world position.
			scenery.transform.SetParent(gameObject.transform, false);
			scenery.GetComponent<ParallaxController>().VerticalOffset = VerticalOffset;
		}
	}
}
