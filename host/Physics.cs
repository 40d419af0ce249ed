// Part of the start (the Unity player's part): it plays the physics engine's part where the game needs it, which the
// 2D physics stand-in does not simulate. `reach TAG` stands for the local car driving into the first trigger of the
// running level with that tag: its body and wheels move there through Rigidbody2D.position, as the engine would move
// them, and the behaviours of the bodies whose colliders entered the trigger get OnTriggerEnter2D, as Unity's physics
// sends it.
using System.IO;
using System.Linq;
using CarGame.Car;
using CarGame.Level;
using UnityEngine;

namespace CarGame.Host
{
    public static class Physics
    {
        public static void Reach(string tag, TextWriter output)
        {
            var level = Object.FindObjectOfType<SceneryLoader>();
            var trigger = level == null ? null : level.GetComponentsInChildren<Collider2D>().FirstOrDefault(c => c.isTrigger && c.CompareTag(tag));
            var localCar = GameObject.FindGameObjectWithTag("LocalCar");
            if (trigger == null || localCar == null)
            {
                output.WriteLine("No object of the running level is tagged '" + tag + "'. Nothing was changed.");
                return;
            }
            var car = localCar.GetComponentInChildren<CarControl>();
            var bodies = new[] { car.gameObject, car.FrontWheelBody, car.RearWheelBody }.Select(b => b.GetComponent<Rigidbody2D>()).ToList();
            var shift = (Vector2)trigger.transform.position - bodies[0].position;
            foreach (var body in bodies) body.position += shift;
            // A pickup switches its trigger off when it is taken: the bodies after that one no longer enter it.
            foreach (var body in bodies)
                if (trigger.isActiveAndEnabled) FrameLoop.SendMessage(body.gameObject, "OnTriggerEnter2D", trigger);
        }
    }
}
