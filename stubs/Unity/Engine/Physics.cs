// Stand-in for Unity's 2D physics (Box2D inside Unity): rigidbodies, colliders and joints keep the values set and
// simulate nothing; a raycast hits nothing. A body's position and rotation are its transform's, and a body rests on
// the ground. The start or a test sends the collision and trigger messages.
namespace UnityEngine
{
    public sealed class Rigidbody2D : Component
    {
        /// <summary>As in Unity, setting the body's place moves its transform.</summary>
        public Vector2 position
        {
            get { return transform.position; }
            set { transform.position = new Vector3(value.x, value.y, transform.position.z); }
        }

        public float rotation
        {
            get { return transform.eulerAngles.z; }
            set { transform.rotation = Quaternion.Euler(0, 0, value); }
        }

        public Vector2 velocity;
        public float angularVelocity;
        public float mass = 1;
        public Vector2 centerOfMass;
        public float inertia;
        public RigidbodyInterpolation2D interpolation;

        /// <summary>A world vector in the body's own frame.</summary>
        public Vector2 GetVector(Vector2 vector) { return Rotate(vector, -rotation); }

        /// <summary>A vector of the body's own frame in world space.</summary>
        public Vector2 GetRelativeVector(Vector2 relativeVector) { return Rotate(relativeVector, rotation); }

        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            float r = degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }

        /// <summary>Nothing is simulated, so a placed body stays resting on the level's ground.</summary>
        public bool IsTouchingLayers(int layerMask) { return (layerMask & 1 << LayerMask.NameToLayer("ground")) != 0; }
        public void AddForce(Vector2 force) { }
        public void AddTorque(float torque) { }
    }

    public enum RigidbodyInterpolation2D
    {
        None = 0,
        Interpolate = 1
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;
    }

    public sealed class ContactPoint2D
    {
        public Vector2 normal;
    }

    public sealed class Collision2D
    {
        public Collider2D collider;
        public GameObject gameObject { get { return collider == null ? null : collider.gameObject; } }
        public Vector2 relativeVelocity;
        public ContactPoint2D[] contacts = new ContactPoint2D[0];
    }

    public struct JointMotor2D
    {
        public float motorSpeed { get; set; }
        public float maxMotorTorque { get; set; }
    }

    public class Joint2D : Behaviour
    {
        public Rigidbody2D connectedBody;
    }

    public class AnchoredJoint2D : Joint2D
    {
        public Vector2 anchor;
        public Vector2 connectedAnchor;
        public bool autoConfigureConnectedAnchor = true;
    }

    public sealed class DistanceJoint2D : AnchoredJoint2D
    {
        public bool autoConfigureDistance = true;
        public bool maxDistanceOnly;
        public float distance = 1;
    }

    public sealed class WheelJoint2D : AnchoredJoint2D
    {
        public JointMotor2D motor;
        public bool useMotor;
    }

    public struct RaycastHit2D
    {
        public float distance;
        public Collider2D collider;
        public Vector2 point;

        public static implicit operator bool(RaycastHit2D hit) { return hit.collider != null; }
    }

    public static class Physics2D
    {
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance, int layerMask) { return new RaycastHit2D(); }
    }
}
