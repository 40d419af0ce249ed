/*
 * Looks up a wheel sprite by name in Wheels, returning null when none matches.
 */
using System;
using UnityEngine;

namespace CarGame.UI
{
	public class WheelContainer : MonoBehaviour
	{
		public Sprite[] Wheels;

		public Sprite GetWheelBySpriteName(string wheelSpriteName)
		{
			return Array.Find(Wheels, wheelSprite => wheelSprite.name == wheelSpriteName);
		}
	}
}
