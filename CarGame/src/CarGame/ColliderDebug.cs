/*
 * Logs to the Unity console each 2D collision, trigger enter and trigger exit on its GameObject,
 * naming the other object and its layer.
 */
using UnityEngine;

namespace CarGame
{
	public class ColliderDebug : MonoBehaviour
	{
		public void OnCollisionEnter2D(Collision2D coll)
		{
			// Collisions log the relative velocity, while the trigger messages log Time.fixedTime
			// instead.
			Debug.Log (this.gameObject.name + " is colliding with " + coll.gameObject.name + " that is in layer " + LayerMask.LayerToName (coll.gameObject.layer) + ". Velocity "+ coll.relativeVelocity);
		}

		public void OnTriggerEnter2D(Collider2D coll)
		{
			Debug.Log ("At time " + Time.fixedTime + ": " + this.gameObject.name + " is trigger ENTER with " + coll.gameObject.name + " that is in layer " + LayerMask.LayerToName (coll.gameObject.layer) + ".");
		}
		
		public void OnTriggerExit2D(Collider2D coll)
		{
			Debug.Log ("At time " + Time.fixedTime + ": " + this.gameObject.name + " is trigger EXIT with " + coll.gameObject.name + " that is in layer " + LayerMask.LayerToName (coll.gameObject.layer) + ".");
		}
	}
}
