/*
 * Keeps the CanvasScaler's reference width and replaces its reference height with
 * Device.CanvasHeight when the component starts.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Graphics 
{
	[RequireComponent (typeof (CanvasScaler))]
	public class CanvasSizer : MonoBehaviour {

        // Use this for initialization
        public void Start () {
			CanvasScaler scaler = GetComponent<CanvasScaler> ();
			scaler.referenceResolution = new Vector2 (scaler.referenceResolution.x, Device.CanvasHeight);
		}
	}
}
