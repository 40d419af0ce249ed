/*
 * Holds one recorded sample of a car: its time, the accelerate, brake, nitro and rocket flags, an
 * optional username, and the rigidbody state of the body and both wheels. It is built from a JSON
 * object whose car fields sit under a nested "State" key.
 */
using Boomlagoon.JSON;
using CarGame.Car;

namespace CarGame.Car.GameState
{
	public class CarState : ReplayState
	{
		public override string Type {
			get {
				return "state";
			}
		}
		public RigidbodyState Body { get; set; }
		public RigidbodyState FrontWheel { get; set; }
		public RigidbodyState RearWheel { get; set; }
		public bool Accel { get; set; }
		public bool Brake { get; set; }
		public bool Nitro { get; set; }
		public bool Rocket { get; set; }
		public float Time { get; set; }
		public string Username { get; set; }

		public static CarState FromJson(JSONObject json)
		{
			CarState state = new CarState ();
			
			// A missing Time becomes NaN instead of zero.
			if (json.ContainsKey ("Time")) {
				state.Time = (float)json.GetNumber ("Time");
			} else {
				state.Time = float.NaN;
			}
			
			JSONObject carState = json.GetObject ("State");
			state.Accel = carState.GetBoolean ("Accel");
			state.Brake = carState.GetBoolean ("Brake");
			state.Nitro = carState.GetBoolean ("Nitro");
			state.Rocket = carState.GetBoolean ("Rocket");
			state.Body = RigidbodyState.FromJson (carState.GetObject ("Body"));
			state.FrontWheel = RigidbodyState.FromJson (carState.GetObject ("Front_wheel"));
			state.RearWheel = RigidbodyState.FromJson (carState.GetObject ("Rear_wheel"));
			// Username stays null when the key is absent.
			if (carState.ContainsKey ("Username")) {
				state.Username = carState.GetString ("Username");
			}
			return state;
		}
	
		/// <summary>
		/// Accel wins over Brake, so with both set the result is CarInput.Right. With neither set
		/// the result is CarInput.None.
		/// </summary>
		public CarInput GetCarInput() {
			if (Accel) {
				return CarInput.Right;
			} else if (Brake) {
				return CarInput.Left;
			} else {
				return CarInput.None;
			}
		}
	}
}
