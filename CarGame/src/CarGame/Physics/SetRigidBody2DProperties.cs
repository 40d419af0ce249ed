/*
 * Overrides the Rigidbody2D centre of mass and rotational inertia at Start, when the matching
 * flags are set. Each override is separate, so a cleared flag leaves that physics value as Unity
 * computed it.
 */
using UnityEngine;

namespace CarGame.Physics
{
    public class SetRigidBody2DProperties : MonoBehaviour
    {
        public bool OverrideCenterOfMass;
        public Vector2 CenterOfMass;
        public bool OverrideInertia;
        public float Inertia;

        void Start()
        {
            var rigidbody = GetComponent<Rigidbody2D>();
            if (this.OverrideCenterOfMass)
            {
                rigidbody.centerOfMass = this.CenterOfMass;
            }

            if (this.OverrideInertia)
            {
                rigidbody.inertia = this.Inertia;
            }
        }
    }
}
