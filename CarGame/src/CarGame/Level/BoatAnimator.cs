/*
 * Places the object at a random local x between MinStartX and MaxStartX with y set to 0 on start,
 * then moves it along local x at VelocityX units per second every frame.
 */
using UnityEngine;

namespace CarGame.Level {
    public class BoatAnimator : MonoBehaviour {
        public float MinStartX;
        public float MaxStartX;
        public float VelocityX;
        
        private void Start () {
            transform.localPosition = new Vector3 (Random.Range (MinStartX, MaxStartX), 0, transform.localPosition.z);
        }
        
        private void Update () {
            transform.localPosition += new Vector3 (VelocityX * Time.deltaTime, 0, 0);
        }
    }
}
