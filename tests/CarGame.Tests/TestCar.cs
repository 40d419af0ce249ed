/*
 * Builds, in code, the smallest car that CarControl accepts: a body with a Rigidbody2D, two child
 * wheels with tire colliders, one WheelJoint2D per wheel, and two small colliders on the
 * wheel_stop layer. Everything is added while the body is inactive, and the body is switched on
 * only at the end.
 */
using CarGame.Car;
using UnityEngine;

namespace CarGame.Tests
{
    /// <summary>The parts a car prefab holds that CarControl.Awake looks up: body, wheels, wheel joints and wheel stops.</summary>
    internal static class TestCar
    {
        public static CarControl Build()
        {
            var body = new GameObject("car_body");
            // In Unity, components added to an inactive GameObject do not run Awake until it is
            // activated. Keeping the body inactive means CarControl.Awake sees every part,
            // including FrontWheelBody and RearWheelBody.
            body.SetActive(false);
            body.AddComponent<Rigidbody2D>();
            // The front wheel sits at local x = 1 and the rear at x = -1, both 0.5 below the body.
            var front = Wheel("front_wheel", body, 1);
            var rear = Wheel("rear_wheel", body, -1);
            // The joints are added front first, then rear.
            body.AddComponent<WheelJoint2D>().connectedBody = front.GetComponent<Rigidbody2D>();
            body.AddComponent<WheelJoint2D>().connectedBody = rear.GetComponent<Rigidbody2D>();
            WheelStop(body, 1);
            WheelStop(body, -1);
            var car = body.AddComponent<CarControl>();
            car.FrontWheelBody = front;
            car.RearWheelBody = rear;
            body.SetActive(true);
            return car;
        }

        private static GameObject Wheel(string name, GameObject body, float x)
        {
            // Each wheel carries its own Rigidbody2D, and its collider sits on a child named
            // "tire" with radius 0.4.
            var wheel = new GameObject(name);
            wheel.transform.SetParent(body.transform);
            wheel.transform.localPosition = new Vector3(x, -0.5f, 0);
            wheel.AddComponent<Rigidbody2D>();
            var tire = new GameObject("tire");
            tire.transform.SetParent(wheel.transform);
            tire.AddComponent<CircleCollider2D>().radius = 0.4f;
            return wheel;
        }

        private static void WheelStop(GameObject body, float x)
        {
            var stop = new GameObject("wheel_stop");
            stop.layer = LayerMask.NameToLayer("wheel_stop");
            stop.transform.SetParent(body.transform);
            var collider = stop.AddComponent<CircleCollider2D>();
            // Each stop is a 0.1-radius circle offset to (x, 0.2) on the body, above its wheel at
            // x = ±1.
            collider.offset = new Vector2(x, 0.2f);
            collider.radius = 0.1f;
        }
    }
}
