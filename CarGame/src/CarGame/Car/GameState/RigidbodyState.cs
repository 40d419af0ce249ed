/*
 * Holds the position, velocity, angle and angular velocity of one physics body, read from flat
 * JSON number keys.
 */
using Boomlagoon.JSON;
using UnityEngine;

namespace CarGame.Car.GameState
{
	public class RigidbodyState
	{
		public Vector2 Position { get; set; }
		public Vector2 Velocity { get; set; }
		public float Angle { get; set; }
		public float AngularVelocity { get; set; }

		public static RigidbodyState FromJson(JSONObject json)
		{
			RigidbodyState state = new RigidbodyState();
			Vector2 position = new Vector2(
				(float)json.GetNumber("Position_x"),
				(float)json.GetNumber("Position_y"));
			Vector2 velocity = new Vector2(
				(float)json.GetNumber("Velocity_x"),
				(float)json.GetNumber("Velocity_y"));
			// Angle and angular velocity are stored as read. The replay test converts both with
			// Mathf.Rad2Deg before comparing them, treating them as radians.
			state.Angle = (float)json.GetNumber("Angle");
			state.AngularVelocity = (float)json.GetNumber("Angular_velocity");
			state.Position = position;
			state.Velocity = velocity;
			return state;
		}
	}
}
