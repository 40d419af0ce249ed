using CarGame.Camera;
using CarGame.Car;
using CarGame.Car.GameState;
using UnityEngine;

namespace CarGame.Car
{
	/// <summary>
	/// A User Control Script that reads a Car State from a json-file.
	/// It allows us to have a somewhat external test script.
	/// 
	/// Pros: Easy to evaluate 
	/// Cons: Can not run the game with an external javascript game logic, since this script has a game logic implemented in C#.
	/// </summary>
	public class CarControlIntegrationTest : MonoBehaviour {

		public string GhostFile = "Ghosts/ghost-level_lofoten_02-Alameda-20141001134052";
		public string LevelToTest = "Levels/level_lofoten_02/level_lofoten_02";
		public string CarToTest = "Cars/car_alameda_02/car_alameda_02";
		/// <summary>
		/// Tolerances are exclusive: a value passes only if |expected - actual| &lt; delta.
		/// </summary>
		public float AngleDelta = 0.5f;
		public float AngularVelocityDelta = 10f;
		public float PositionXDelta = 0.2f;
		public float PositionYDelta = 0.2f;
		public float VelocityXDelta = 0.5f;
		public float VelocityYDelta = 0.5f;
		public float AirTimeDelta = 0.21f;
		public float LongestJumpDelta = 0.5f;
		public float TopSpeedDelta = 0.1f;
	
		[Tooltip("Any offset (in time) to start the test at. Usefull if you need to test a spesific event late in a ghost file. Will make it skip checking of TopSpeed, AirTime and LongestJump.")]
		public float StartTime;
		
		[Space]
		[Tooltip("Enable to apply acceleration/brake/nitro/rocket at the time step before the measurement")]
		public bool ApplyInputOneFrameInAdvance;
		
		[Space]
		[Tooltip("How to run the test. True: Stop the test at the first assertion error. False: Run the course to the finish (and draw green cars for OK, and red for fail)")]
		public bool FailEarly;
		
		[Header("Test sensitivity:")]
		[Tooltip("Some tests are expected to fail at some time steps. Set this value > 0 to allow some assertion errors, but still make the test pass. Only has effect if FailEarly = false.")]
		public int ExpectedNumberOfAssertionErrors;
		public float ElapsedTimeDelta;
		private int totalNumberOfAssertionErrors;

		private GameObject ghostCar;
		
		private ReplayState[] replayStates;
		private int replayStateIndex;
		private ReplayState currentReplayState;
		private float elapsedTime;

		public void Start ()
		{
			LoadLevel (LevelToTest);
			
			// Remove any other cars if they exist in the test scene:
			GameObject[] playerObjects = GameObject.FindGameObjectsWithTag ("Player");
			foreach (GameObject playerObject in playerObjects) {
				Destroy(playerObject);
			}
				
			// Place the ghost car that we shoud test into the scene
			ghostCar = GameObject.Instantiate (Resources.Load<GameObject> (CarToTest));
			// Instantiate on a null prefab throws before this assert runs, so a bad path surfaces
			// as that exception.
			IntegrationTest.Assert (ghostCar != null, "Car must exist: " + CarToTest);
				
			// Parenting to the scene root keeps the car out of the "Level" holder, which LoadLevel
			// clears.
			ghostCar.transform.parent = this.transform.root;
			ghostCar.transform.position = new Vector3 (0, 0, -20);
			ghostCar.SetActive (true);
				
			// Setup the camera so it follows the ghostCar
			CameraController cameraController = GameObject.FindObjectOfType<CameraController> ();
			CarControl ghostCarControl = ghostCar.GetComponentInChildren<CarControl> ();
			// Start is called by hand so CarControl is set up before ResetCar and the camera
			// hookup in the same frame.
			ghostCarControl.Start ();
			cameraController.TargetBody = ghostCarControl.gameObject;
			
			GameObject startPosInLevel = GameObject.Find ("start");
			IntegrationTest.Assert (startPosInLevel != null, "Start must be defined in the test scene");
			
			ghostCarControl.ResetCar ();
				
			// read the ghost file and set the states in it
			var ghostFileReader = new GhostFileReader ();
			Replay replay = ghostFileReader.ReadFile (GhostFile);
			replayStates = replay.States;
			replayStateIndex = 0;
			// An empty replay throws here; at least one state is required.
			currentReplayState = replayStates [ replayStateIndex ];
			// Starting the clock at StartTime makes states earlier than that count as already
			// reached, so they are replayed in a burst.
			elapsedTime = StartTime;

			ghostCarControl.GameStarted();
		}

		public void FixedUpdate() 
		{
			// The clock advances before checking, so the first step already compares against
			// StartTime plus one fixed step.
			elapsedTime += Time.fixedDeltaTime;
			if (replayStateIndex < replayStates.Length) 
			{
				// At most one state is consumed per physics step; the index only moves when the
				// state's time has been reached.
				if (DidProcessState())
				{
					replayStateIndex++;
				}
			}
		}

		private void LoadLevel(string levelToTest)
		{
			// Find the Level like Initializer
			GameObject levelHolder = GameObject.Find ("Level");
			IntegrationTest.Assert (levelHolder != null, "Level folder must exist in scene");
				
			// Clear the levelHolder
			Transform levelFromPreviousTest;
			// Children are unparented before destruction because Destroy is deferred; otherwise
			// childCount never drops and the loop never ends.
			while (levelHolder.transform.childCount > 0) 
			{
				levelFromPreviousTest = levelHolder.transform.GetChild (0);
				Debug.Log ("Removing " + levelFromPreviousTest.name);
				levelFromPreviousTest.parent = null;
				DestroyObject(levelFromPreviousTest.gameObject);
			}
				
			// Load the level, like Initializer does
			GameObject nextLevel = Resources.Load (levelToTest) as GameObject;
			IntegrationTest.Assert (nextLevel != null, "Could not load the level " + levelToTest);
			nextLevel = GameObject.Instantiate (nextLevel);
			nextLevel.transform.SetParent (levelHolder.transform);
		}

		/*
		 * Returns true if the 'current state' should be incremented. 
		 */
		private bool DidProcessState()
		{
			currentReplayState = replayStates [ replayStateIndex ];
			if (currentReplayState is CarState)
			{
				var carState = currentReplayState as CarState;
				
				// When enabled, the state's inputs alone are applied in the step before it is due, so
				// they are active for the step that produces the measurement.
				if (ApplyInputOneFrameInAdvance && IsTimeInPastOrNow(carState.Time - Time.fixedDeltaTime) && !IsTimeInPastOrNow(carState.Time))
				{
					CarControl carControl = ghostCar.GetComponentInChildren<CarControl> ();
					carControl.Input = carState.GetCarInput ();
					carControl.RocketEnabled = carState.Rocket;
					carControl.NitroEnabled = carState.Nitro;
				}
				
				if (IsTimeInPastOrNow(carState.Time))
				{
					UpdateCarWithCarState (ghostCar, carState);
					return true;
				}
				return false;
			}
			else if (currentReplayState is PlayerFinishedState)
			{
				var playerFinishedState = currentReplayState as PlayerFinishedState;
				if (IsTimeInPastOrNow(playerFinishedState.Elapsed))
				{
					CarControl carControl = ghostCar.GetComponentInChildren<CarControl> ();
					carControl.GameFinished ();
					Debug.Log ("Total number of assertion errors in this test: " + totalNumberOfAssertionErrors);
					// The tolerance adds the first state's time and one step, because the race
					// clock and the recording start at different moments.
					AssertEquals (playerFinishedState.Elapsed, carControl.ElapsedRaceTime+StartTime,
								"Elapsed time",
					              (replayStates [0] as CarState).Time + Time.fixedDeltaTime + ElapsedTimeDelta,
					              true);

					// Half a step is the threshold so a float StartTime of about 0 still counts as
					// starting from the beginning.
					bool isStartingFromBeginning = StartTime < (Time.fixedDeltaTime / 2f);
					if (isStartingFromBeginning)
					{
						if (! float.IsNaN (playerFinishedState.AirTime))
						{
							AssertEquals (playerFinishedState.AirTime, carControl.AirTime, "Air time", AirTimeDelta, true);
						}
						if (! float.IsNaN (playerFinishedState.LongestJump))
						{
							AssertEquals(playerFinishedState.LongestJump, carControl.LongestJump, "longest jump", LongestJumpDelta, true);
						}
						if (! float.IsNaN (playerFinishedState.TopSpeed))
						{
							AssertEquals(playerFinishedState.TopSpeed, carControl.TopSpeed, "top speed", TopSpeedDelta, true);
						}
					}

					// Soft errors are counted and only judged here, once the finish state is
					// reached.
					IntegrationTest.Assert(totalNumberOfAssertionErrors <= ExpectedNumberOfAssertionErrors, 
						       "Expected total number of assertion errors to be <= " + ExpectedNumberOfAssertionErrors + ", but was " + totalNumberOfAssertionErrors);
					IntegrationTest.Pass();
					return true;
				}
				return false;
			}
			else
			{
				IntegrationTest.Fail("Unknown ghost file state: " + currentReplayState + " at index " + replayStateIndex);
				return false;
			}
			
		}

		/*
		 * Compares two values within a delta. Fails the test at once if FailEarly or alwaysFailTestOnError is set,
		 * otherwise counts the assertion error and logs a warning so the test can continue.
		 */ 
		private bool AssertEquals(float expected, float actual, string message, float delta, bool alwaysFailTestOnError=false)
		{
			// A NaN on either side makes this false, so it counts as a failure.
			bool result = (Mathf.Abs (expected - actual) < delta);
			string errMsg = message + " not equal. Expected " + expected + " but was " + actual;
			// Failures when FailEarly is off are only counted and logged, so the run continues to
			// the finish.
			if (FailEarly || alwaysFailTestOnError)
			{
				if (! result)
				{
					IntegrationTest.Assert (result, errMsg);
				}
			}
			else if (! result)
			{
				totalNumberOfAssertionErrors++;
				Debug.LogWarning (errMsg);
			}
			
			return result;
		}

		private void DrawStatusAsColor (bool isValid, CarState expectedCarState)
		{

			if (isValid)
			{
				Color validColor = Color.green;
				CreateTintedCopyOfSprite (validColor, ghostCar.GetComponentInChildren<CarControl> ().gameObject);
				CreateTintedCopyOfSprite (validColor, ghostCar.GetComponentInChildren<CarControl> ().FrontWheelBody);
				CreateTintedCopyOfSprite (validColor, ghostCar.GetComponentInChildren<CarControl> ().RearWheelBody);
			}
			else
			{
				Color expectedColor = Color.blue;
				
				// Create a blue car on top of the ghost car representing the CarState we shoud have:
				CreateTintedCopyOfSprite (expectedColor,
				                          ghostCar.GetComponentInChildren<CarControl> ().gameObject, 
				                          expectedCarState.Body);
				CreateTintedCopyOfSprite (expectedColor, 
				                          ghostCar.GetComponentInChildren<CarControl> ().FrontWheelBody, 
				                          expectedCarState.FrontWheel);
				CreateTintedCopyOfSprite (expectedColor,
				                          ghostCar.GetComponentInChildren<CarControl> ().RearWheelBody, 
				                          expectedCarState.RearWheel);

				Color actualColor = Color.red;
				
				// Create a red car representing where the car is at now, as tinted copy of the ghost car:
				CreateTintedCopyOfSprite (actualColor,
				                          ghostCar.GetComponentInChildren<CarControl> ().gameObject);
				CreateTintedCopyOfSprite (actualColor, 
				                          ghostCar.GetComponentInChildren<CarControl> ().FrontWheelBody);
				CreateTintedCopyOfSprite (actualColor, 
				                          ghostCar.GetComponentInChildren<CarControl> ().RearWheelBody);
			}
		}
		
		/// <summary>
		/// Without an expected state the copy sits exactly on the live sprite; with one, it is
		/// placed at the recorded pose, 0.1 further along z.
		/// </summary>
		private void CreateTintedCopyOfSprite (Color colorTint, GameObject gameObjectWithSpriteAsChild, RigidbodyState expectedState=null)
		{
			var originalSprite = gameObjectWithSpriteAsChild.GetComponentInChildren<SpriteRenderer> ();
			var tintedCarBody = GameObject.Instantiate (originalSprite);
			// The "Player" tag makes Start remove these copies on the next run.
			tintedCarBody.tag = "Player"; // for destroying it
			tintedCarBody.color = colorTint;
			if (expectedState != null)
			{
				tintedCarBody.transform.position = new Vector3 (expectedState.Position.x, expectedState.Position.y, 
				                                                originalSprite.transform.position.z + 0.1f);
				tintedCarBody.transform.rotation = Quaternion.Euler (new Vector3 (0,0,
				                                                                  expectedState.Angle * Mathf.Rad2Deg));
			}
			else
			{
				tintedCarBody.transform.position = originalSprite.transform.position;
				tintedCarBody.transform.rotation = originalSprite.transform.rotation;
			}
			tintedCarBody.transform.localScale = originalSprite.transform.localScale;
		}

		private bool IsTimeInPastOrNow (float time)
		{
			// A time up to one step ahead counts as reached: with elapsedTime 1.00 and a step of
			// 0.02, a state at 1.019 is due.
			return time < elapsedTime + Time.fixedDeltaTime;
		}

		private void UpdateCarWithCarState(GameObject car, CarState carState)
		{
			CarControl carControl = car.GetComponentInChildren<CarControl> ();
			Rigidbody2D rigidbody = carControl.GetComponent<Rigidbody2D> ();
			// Only bodies are checked, not wheels; ApplyState still runs for every state,
			// including early ones.
			if (carState.Time > 0.2f)
			{ // skip evalution of the first timestep, its not very accurate.
				
				bool wasFailure = false;
				var msgPrefix = "At time " + carState.Time + ": ";

				float expectedAngle = carState.Body.Angle * Mathf.Rad2Deg;
				// Calulate the delta angle with modulus, becuase the calculation at the end of a rotation cycle may reset to zero.
				wasFailure |= ! AssertEquals (0, Mathf.DeltaAngle (expectedAngle, rigidbody.rotation),
				                              msgPrefix + "angle (difference between " + expectedAngle + " and " + rigidbody.rotation + ")" , AngleDelta);
				wasFailure |= ! AssertEquals (carState.Body.AngularVelocity * Mathf.Rad2Deg, rigidbody.angularVelocity, msgPrefix + "AngularVelocity", AngularVelocityDelta);
				wasFailure |= ! AssertEquals (carState.Body.Position.x, rigidbody.position.x, msgPrefix + "Position.x", PositionXDelta);
				wasFailure |= ! AssertEquals (carState.Body.Position.y, rigidbody.position.y, msgPrefix + "Position.y", PositionYDelta);
				wasFailure |= ! AssertEquals (carState.Body.Velocity.x, rigidbody.velocity.x, msgPrefix + "Velocity.x", VelocityXDelta);
				wasFailure |= ! AssertEquals (carState.Body.Velocity.y, rigidbody.velocity.y, msgPrefix + "Velocity.y", VelocityYDelta);
				DrawStatusAsColor (!wasFailure, carState);
			}
			carControl.ApplyState (carState);
		}
	}
}
