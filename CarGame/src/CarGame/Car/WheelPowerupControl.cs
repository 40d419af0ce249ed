using UnityEngine;

namespace CarGame.Car
{
    /// <summary>
    /// Sits on a wheel and passes the powerups the wheel runs into to the car's PowerupControl,
    /// since a trigger reaches only the body whose collider touched it.
    /// </summary>
    public class WheelPowerupControl : MonoBehaviour
    {
        public PowerupControl PowerupControl;

        public void OnTriggerEnter2D(Collider2D coll)
        {
            PowerupControl.OnTriggerEnter2D(coll);
        }
    }
}
