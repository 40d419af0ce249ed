/*
 * Runs a 2D physics car made of a body rigidbody and two wheel rigidbodies joined by WheelJoint2D
 * motors. Each physics step it turns left/right input into wheel motor torque, mid-air spin
 * torque, braking and gear changes. Awake finds the components and swaps the wheel-stop colliders
 * for max-distance joints. Start resets race state and subscribes to the game's start and finish
 * events, which OnDestroy removes. FixedUpdate runs a fixed sequence in which later steps read
 * flags set by earlier ones; stats feed bonus XP and events, and GetState/ApplyState copy input,
 * boosts and body motion in radians.
 */
using CarGame.Car.GameState;
using CarGame.Car;
using CarGame.Model;
using CarGame.Sound;
using CarGame.UI;
using CarGame.Extensions;
using System;
using UnityEngine;
using CarGame.Game;

namespace CarGame.Car
{

	/// <summary>
	/// The object holding this component must also hold the car body Rigidbody2D and at least two
	/// WheelJoint2D components; only the first two joints are read.
	/// </summary>
	public class CarControl : MonoBehaviour, ICarControl
	{
		/// <summary>
		/// WheelTorque multiplies by this, so a quarter of the geared engine torque never reaches
		/// the wheels.
		/// </summary>
		private const float TransmissionEfficiency = 0.75f;
		/// <summary>
		/// Local forward speed that must be exceeded against the input before the input counts as
		/// braking rather than a change of direction.
		/// </summary>
		private const float BrakeVelocityThreshold = 3f;
		/// <summary>
		/// Mid-air spin cap in radians per second; it starts at 1 and grows by 0.01 each physics
		/// step the same input is held, reaching 3 after 200 steps.
		/// </summary>
		private const float InitialAngularVelocityLimit = 1f;
		private const float AngularVelocityIncreasePerFrame = 0.01f;
		private const float MaxAngularVelocityLimit = 3f;
		/// <summary>
		/// Drag force is total mass times this times speed squared, so drag per kilogram does not
		/// depend on mass.
		/// </summary>
		private const float AirFrictionPerKg = 0.0025f;
		/// <summary>
		/// Nitro triples engine torque, for example 275 becomes 825.
		/// </summary>
		private const float NitroTorqueFactor = 3f;
		/// <summary>
		/// Rocket force is total mass times 13, which gives the same acceleration for any car mass.
		/// </summary>
		private const float RocketBoostPerKg = 13f;
		/// <summary>
		/// Wheel speed gap, in units per second, at which all drive torque goes to the slower
		/// wheel.
		/// </summary>
		private const float MaxWheelLinearVelocityDifference = 2f;
		/// <summary>
		/// Airtime counts toward AirTime only above 0.5 s; the airtime bonus stages begin at 2.5,
		/// 3.5 and 4.5 s.
		/// </summary>
		private const float MinimumAirTime = 0.5f;
		/// <summary>
		/// Object name, tag names and layer names, looked up at runtime.
		/// </summary>
		private const string StartGameObjectName = "start";
		private const string FinishTagName = "finish";
		private const string CheckpointTagName = "checkpoint";
		private const string WheelStopLayerName = "wheel_stop";
		private const string GroundLayerName = "ground";

		/// <summary>
		/// Explicit interface member that exposes the MonoBehaviour's own gameObject.
		/// </summary>
		GameObject ICarControl.gameObject { get { return gameObject; } }

		#region Car parameters set from RUBE file
		/// <summary>
		/// Inspector values; the RPM values are compared with the figure EngineRPM returns.
		/// </summary>
		[Header("Car parameters set from RUBE file")]
		public float IdleRPM = 1200f;
		public float RedlineRPM = 6000f;
		public float EngineTorque = 275f;
		public float EngineBrakingTorqueAtWheels = 200f;	// In Newton meters
		public float RearWheelBrakingTorque = 3000f;	//Newton meters
		public float FrontWheelBrakingTorque = 4000f;		//Newton meters
		public float DifferentialRatio = 5.4f;
		/// <summary>
		/// CheckGear shifts down below DownshiftRPM and up above UpshiftRPM; the gap between them
		/// stops the gears from hunting.
		/// </summary>
		public float DownshiftRPM = 3500f;
		public float UpshiftRPM = 5800f;
		/// <summary>
		/// Applied to the body only while neither wheel touches ground.
		/// </summary>
		public float RotateCarTorque = 15000f; // in Newton meters
		/// <summary>
		/// Drive torque loses up to this fraction, growing with wheel speed; at 20 units per second
		/// or more the full 20% applies.
		/// </summary>
		public float EngineTorquePenaltyFactor = 0.2f;
		public float SpeedOfMaxEngineTorquePenalty = 20f; // in meter/s
		#endregion

		/// <summary>
		/// Both must be assigned before Awake, which reads their rigidbodies and colliders.
		/// </summary>
		[Header("References to wheels")]
		public GameObject FrontWheelBody;
		public GameObject RearWheelBody;

		[Header("Positions of additional animated graphics to enable/disable")]
		public GameObject StrobeLight;
		/// <summary>
		/// Nitro and Rocket are particle objects toggled by the NitroEnabled and RocketEnabled
		/// setters; BackLights receives a BrakeLightControl in Awake.
		/// </summary>
		public GameObject Nitro;
		public GameObject BackLights;
		public GameObject Rocket;

		#region private fields
		private int wheelStopLayer;
		private int groundLayer;
		private int groundLayerMask;
		/// <summary>
		/// Index into gearRatios: 0 is reverse and 1 to 4 are forward gears.
		/// </summary>
		private int currentGear;
		/// <summary>
		/// The reverse ratio is negative, which flips the sign of WheelTorque and of the target
		/// wheel speed; EngineRPM takes the absolute value.
		/// </summary>
		private readonly float[] gearRatios = { -3.5f, 3.5f, 2.15f, 1.45f, 1.0f };
		private WheelJoint2D rearWheelJoint;
		private WheelJoint2D frontWheelJoint;
		private Rigidbody2D frontWheelRigidbody;
		private Rigidbody2D rearWheelRigidbody;
		private float frontWheelRadius;
		private float rearWheelRadius;
		private Rigidbody2D carRigidbody;
		private GameObject carBody;
		private WheelContainer wheelContainer;
		private bool enableInput;
		private bool hasPassedFinishLine;
		/// <summary>
		/// Jump state for the current airborne spell; UpdateStats sets it when the car leaves the
		/// ground and reads it on landing.
		/// </summary>
		private float currentJumpAirTime;
		private float currentJumpAngle;
		private bool isJumping;
		private Vector3 jumpStartPosition;
		private float previousJumpAngle;
		private int currentJumpAirTimeStage;
		/// <summary>
		/// Current mid-air spin cap, in radians per second.
		/// </summary>
		private float angularVelocityLimit;
		/// <summary>
		/// Input from the previous physics step; the spin cap only grows while the input is
		/// unchanged.
		/// </summary>
		private CarInput prevInput;
		/// <summary>
		/// Vector3.zero means no checkpoint has been passed, so resets use the start object
		/// instead.
		/// </summary>
		private Vector3 lastCheckpoint;
		/// <summary>
		/// Refreshed at the start of every FixedUpdate and read by the later steps of that same
		/// step.
		/// </summary>
		private bool isTouchingGroundWithFrontWheel;
		private bool isTouchingGroundWithRearWheel;
		private bool isTouchingGroundWithBody;
		#endregion

		#region Event declarations and handlers
		public event Action OnCarReset;
        public event Action OnCarPassedFinishLine;
        public event Action<float> OnCarBodyAndGroundCollision;
		public event Action<int> OnAirtimeBonus;
		public event Action<int> OnFlipBonus;

		/// <summary>
		/// Resolves components and derived values once; the joints are told apart by which one
		/// connects to the rear wheel, so their order on the object does not matter.
		/// </summary>
		public void Awake()
		{
			carBody = gameObject;
			carRigidbody = carBody.GetComponent<Rigidbody2D>();
			frontWheelRigidbody = FrontWheelBody.GetComponent<Rigidbody2D>();
			rearWheelRigidbody = RearWheelBody.GetComponent<Rigidbody2D>();

			var wheelJoints = carBody.GetComponents<WheelJoint2D>();
			if (wheelJoints [0].connectedBody.Equals (rearWheelRigidbody)) {
				rearWheelJoint = wheelJoints[0];
				frontWheelJoint = wheelJoints[1];
			} else {
				rearWheelJoint = wheelJoints[1];
				frontWheelJoint = wheelJoints[0];
			}

			// The first CircleCollider2D found under each wheel is taken as its tyre.
			frontWheelRadius = FrontWheelBody.GetComponentInChildren<CircleCollider2D>().radius;
			rearWheelRadius = RearWheelBody.GetComponentInChildren<CircleCollider2D>().radius;
			wheelStopLayer = LayerMask.NameToLayer(WheelStopLayerName);
			groundLayer = LayerMask.NameToLayer(GroundLayerName);
			// Layer index to bitmask for raycasts and contact tests; for example, layer 8 gives
			// 256.
			groundLayerMask = 1 << groundLayer;
			wheelContainer = FindObjectOfType<WheelContainer>();

			// Must run after the joints and wheel radii are known, because it copies the joint
			// anchors and uses the radii.
			ReplaceWheelStopCollidersWithMaxDistanceJoints();
			AddBrakeLightControlComponent();

			// Interpolation smooths the rendered motion of all three bodies between physics steps.
			carRigidbody.interpolation = RigidbodyInterpolation2D.Interpolate;
			frontWheelRigidbody.interpolation = RigidbodyInterpolation2D.Interpolate;
			rearWheelRigidbody.interpolation = RigidbodyInterpolation2D.Interpolate;
		}

		/// <summary>
		/// Optional setup that the owner calls; volumeFactor is passed to the engine player and to
		/// every crash player.
		/// </summary>
		public void AddSoundComponents(string engineSoundAsset, float volumeFactor = 1f, bool startEngineAtSustainPoint = false)
		{
			AddCarSoundComponent(engineSoundAsset, volumeFactor, startEngineAtSustainPoint);
			AddCrashAndLandingSoundComponents(volumeFactor);
		}

		public void AddLocalCarComponents()
		{
			AddPowerupComponent();
		}

		/// <summary>
		/// Resets race stats and input; GameWorld.Instance must exist by the time Start runs,
		/// because its events are subscribed here.
		/// </summary>
		public void Start()
		{
			enableInput = true;
			currentGear = 1;
			ElapsedRaceTime = 0;
			lastCheckpoint = Vector3.zero;
			Input = CarInput.None;
			prevInput = CarInput.None;
			Handbrake = false;
			NitroEnabled = false;
			RocketEnabled = false;
			AirTime = 0;
			TopSpeed = 0;
			LongestJump = 0;
			isJumping = false;
			jumpStartPosition = carBody.transform.position;
			hasPassedFinishLine = false;

			GameWorld.Instance.OnGameStarted += GameStarted;
			GameWorld.Instance.OnGameFinished += GameFinished;
		}

		/// <summary>
		/// Removes the handlers added in Start so the game events stop reaching a destroyed car.
		/// </summary>
		public void OnDestroy()
		{
			GameWorld.Instance.OnGameStarted -= GameStarted;
			GameWorld.Instance.OnGameFinished -= GameFinished;
		}

		/// <summary>
		/// The order matters: contact state feeds braking, braking feeds gear choice, and both feed
		/// the motors and stats.
		/// </summary>
		public void FixedUpdate() 
		{
			UpdateTouchingGroundState();
			UpdateIsBraking();
            CheckGear();
            UpdateMotors();
            UpdateAirFriction();
            UpdateRocket();
            UpdateStats();
			// EngineLoad is 1 while driving input is given and the car is not braking, and 0
			// otherwise.
			EngineLoad = !IsBraking && EffectiveInput() != CarInput.None ? 1.0f : 0;
        }

        /// <summary>
        /// Crossing the finish trigger ends the race for this car; crossing a checkpoint stores its
        /// position as the respawn point.
        /// </summary>
        public void OnTriggerEnter2D(Collider2D coll)
        {
            if (coll.CompareTag(FinishTagName))
            {
                PassedFinishLine();
            }
            else if (coll.CompareTag(CheckpointTagName))
            {
                GameObject checkpoint = coll.gameObject;
                lastCheckpoint = checkpoint.transform.position;
            }
        }

        /// <summary>
        /// Reports the speed of impact against ground-layer objects only, measured along the
        /// averaged contact normal.
        /// </summary>
        public void OnCollisionEnter2D(Collision2D collision)
        {
            // Only register collision for terrain
            if (collision.gameObject.layer != groundLayer)
            {
                return;
            }

            // It should always work, but did get an error in HandleCrashSoundPlayer in Editor. Happened just once. Adding protection.
            if (collision.contacts ==null || collision.contacts.Length <= 0)
            {
                return;
            }

            // The impact speed is only computed when something is subscribed.
            if (OnCarBodyAndGroundCollision != null)
            {
                var velocity = GetImpactVelocity90DegreesOnCollisionPlane(collision);
                OnCarBodyAndGroundCollision(velocity);
            }
        }

        /// <summary>
        /// Looks up the named wheel set and swaps both wheel sprites, rescaling each so its size on
        /// screen stays the same.
        /// </summary>
        public void SetWheelSprites(string selectedWheel)
        {
            var wheelDescription = WheelDescriptionRepository.Instance.GetWheelDescription(selectedWheel);
            SetNewWheelSprite(FrontWheelBody.GetComponentInChildren<SpriteRenderer>(), wheelDescription.FrontWheelSprite);
            SetNewWheelSprite(RearWheelBody.GetComponentInChildren<SpriteRenderer>(), wheelDescription.RearWheelSprite);
        }

        /// <summary>
        /// Puts the car upright on the ground at the last checkpoint or the start, then clears the
        /// jump and both boosts, which also stops their particles.
        /// </summary>
        public void ResetCar()
        {
            TurnCarRightWay();
            isJumping = false;
            NitroEnabled = false;
            RocketEnabled = false;

            if (OnCarReset != null)
            {
                OnCarReset();
            }
        }

        public void SetCarPosition(Vector2 position)
        {
            SetPositionOnGround(position);
        }

        /// <summary>
        /// Setting the handbrake makes UpdateIsBraking report braking on every later step.
        /// </summary>
        public void GameFinished()
        {
            Handbrake = true;
            RocketEnabled = false;
            NitroEnabled = false;
        }

        public void GameStarted()
        {
            HasStarted = true;
        }
        #endregion

        #region properties
        private bool rocketEnabled;
        /// <summary>
        /// The setter passes the old value to StartOrStopParticles before storing the new one, so
        /// the particles only restart on a change from off to on.
        /// </summary>
        public bool RocketEnabled 
        {
            get 
            {
                return rocketEnabled;
            }
            set 
            {
                StartOrStopParticles(Rocket, value, rocketEnabled);
                rocketEnabled = value;
            }
        }

        private bool nitroEnabled;
        public bool NitroEnabled
        {
            get 
            {
                return nitroEnabled;
            }
            set 
            {
                StartOrStopParticles(Nitro, value, nitroEnabled);
                nitroEnabled = value;
            }
        }
        #endregion

        #region read-only properties (like fields, but can be used in Animator)
        /// <summary>
        /// Auto-properties so an Animator can read them.
        /// </summary>
        public float ElapsedRaceTime { get; private set; }
        public float EngineLoad { get; private set; }
        public bool HasStarted { get; private set; }
        public float AirTime { get; private set; }
        public float TopSpeed { get; private set; }
        public float LongestJump { get; private set; }
        #endregion

        #region Public interface
        /// <summary>
        /// Raw driver input; EffectiveInput masks it to None once the finish line has been passed.
        /// </summary>
        public CarInput Input { get; set; }
        public bool Handbrake { get; set; }
        public bool IsBraking { get; private set; }
		/// <summary>
		/// Running total of airtime and flip bonuses; it is never reset here.
		/// </summary>
		public int BonusXP { get; private set; }

		/// <summary>
		/// Engine speed is taken from the rear wheel's spin through the current gear. For example,
		/// a rear wheel at 360°/s (2π rad/s) in gear 1 gives 2π × 3.5 × 5.4 × 60 / 2π = 1134 RPM.
		/// </summary>
		public float EngineRPM() 
		{
			float wheelAngularVelocityRadiansPerSecond = rearWheelRigidbody.angularVelocity * Mathf.Deg2Rad;
			return Mathf.Abs(
				wheelAngularVelocityRadiansPerSecond * 
				gearRatios[currentGear] * 
				DifferentialRatio * 
				60 / (Mathf.PI * 2f));
		}

		/// <summary>
		/// A checkpoint placed exactly at the origin is indistinguishable from having no
		/// checkpoint.
		/// </summary>
		public Vector2 PositionOfLastPassedCheckpoint()
		{
			if (lastCheckpoint != Vector3.zero)	// If world has a checkpoint
			{
				return lastCheckpoint;
			}
			else
			{
				return GetStartPosition();
			}
		}
        #endregion

        #region UPDATE
        /// <summary>
        /// Braking means pushing against the current motion faster than 3 units/s. For example,
        /// local x speed −5 with Right input is braking, while −2 with Right is not, which lets
        /// CheckGear switch direction.
        /// </summary>
        void UpdateIsBraking()
        {
            if (Handbrake)
            {
                IsBraking = true;
                return;
            }

            // Converts world velocity into the body's local frame, so x is speed along the car
            // regardless of tilt.
            var localVelocity = carRigidbody.GetVector(carRigidbody.velocity);
            float moveSpeed = localVelocity.x;
            var input = EffectiveInput();

            IsBraking = (moveSpeed < -BrakeVelocityThreshold && input == CarInput.Right) ||
                        (moveSpeed > BrakeVelocityThreshold && input == CarInput.Left);
        }
        #endregion

        #region gamestate stuff
        /// <summary>
        /// Accel and Brake come from the raw Input, not the masked effective input.
        /// </summary>
        public CarState GetState()
        {
            CarState carState = new CarState();
            carState.Accel = Input == CarInput.Right;
            carState.Brake = Input == CarInput.Left;
			carState.Rocket = RocketEnabled;
			carState.Nitro = NitroEnabled;
			carState.Body = GetRigidbodyState(carRigidbody);
			carState.FrontWheel = GetRigidbodyState(frontWheelRigidbody);
			carState.RearWheel = GetRigidbodyState(rearWheelRigidbody);

			return carState;
        }

        /// <summary>
        /// Boosts go through their setters so the particles follow the restored state.
        /// </summary>
        public void ApplyState(CarState carState)
        {
			Input = carState.GetCarInput();
			RocketEnabled = carState.Rocket;
			NitroEnabled = carState.Nitro;
            UpdateRigidBodyWithState(carRigidbody, carState.Body);
			UpdateRigidBodyWithState(frontWheelRigidbody, carState.FrontWheel);
			UpdateRigidBodyWithState(rearWheelRigidbody, carState.RearWheel);
        }

        /// <summary>
        /// Angles and angular velocities are stored in radians; Unity's Rigidbody2D uses degrees.
        /// </summary>
        RigidbodyState GetRigidbodyState(Rigidbody2D rigidbodySource)
        {
            RigidbodyState rigidbodyState = new RigidbodyState();

            rigidbodyState.Angle = rigidbodySource.rotation * Mathf.Deg2Rad;
            rigidbodyState.AngularVelocity = rigidbodySource.angularVelocity * Mathf.Deg2Rad;
            rigidbodyState.Position = rigidbodySource.transform.position;
            rigidbodyState.Velocity = rigidbodySource.velocity;

            return rigidbodyState;
        }

        /// <summary>
        /// Reverses GetRigidbodyState by converting radians back to degrees before writing.
        /// </summary>
        void UpdateRigidBodyWithState(Rigidbody2D rigidbodyForUpdate, RigidbodyState rigidbodyState)
        {
            rigidbodyForUpdate.rotation = rigidbodyState.Angle * Mathf.Rad2Deg;
            rigidbodyForUpdate.angularVelocity = rigidbodyState.AngularVelocity * Mathf.Rad2Deg;
            rigidbodyForUpdate.position = rigidbodyState.Position;
            rigidbodyForUpdate.velocity = rigidbodyState.Velocity;
        }
        #endregion

        #region Collision handling
        /// <summary>
        /// Averages the contact normals. For example, normals (0,1) and (0,1) sum to (0,2) and
        /// normalize to (0,1); a relative velocity of (3,−4) then gives 4. If the normals cancel
        /// out, Normalize yields zero and so does the result.
        /// </summary>
        private float GetImpactVelocity90DegreesOnCollisionPlane(Collision2D collision)
        {
            // Calculate sum of all normal vectors
            float x = 0;
            float y = 0;
            foreach (ContactPoint2D contact in collision.contacts)
            {
                x += contact.normal.x;
                y += contact.normal.y;
            }

            // Normalize normal vectors sum
            var normal = new Vector2(x, y);
            normal.Normalize();

            // Calculate the absolute impact velocity
            return Mathf.Abs(Vector2.Dot(collision.relativeVelocity, normal));
        }
        #endregion

        #region Motor
        /// <summary>
        /// Base engine torque, scaled up while nitro is on.
        /// </summary>
        float EffectiveEngineTorque()
        {
            var torque = EngineTorque;
            if (NitroEnabled)
            {
                torque *= NitroTorqueFactor;
            }
            return torque;
        }

        /// <summary>
        /// Every input consumer goes through this, so disabling input after the finish stops
        /// driving, spinning and gear changes together.
        /// </summary>
        CarInput EffectiveInput()
        {
            return enableInput ? Input : CarInput.None;
        }
        #endregion

        #region Setting up position on ground
        /// <summary>
        /// Places the car once so the wheels sit at their real offsets, then lowers everything by
        /// the smallest gap found under either wheel or at the midpoint between them. The result is
        /// that the lowest point just touches the ground.
        /// </summary>
        private void SetPositionOnGround(Vector3 position)
        {
            SetPosition(position);
            var distance = Mathf.Min(Mathf.Min(DistanceFromGroundToWheel(FrontWheelBody, frontWheelRadius),
                                               DistanceFromGroundToWheel(RearWheelBody, rearWheelRadius)),
                                     DistanceFromGroundToBetweenWheels());
            position.y -= distance;

            SetPosition(position);
        }

		/// <summary>
		/// Wheels go to the body position plus their joint anchors; the body's rotation is reset
		/// first, so the anchors apply unrotated.
		/// </summary>
		void SetPosition(Vector3 position)
		{
			ResetBody(carBody, position);
			ResetBody(FrontWheelBody, new Vector2(position.x + frontWheelJoint.anchor.x,
													position.y + frontWheelJoint.anchor.y));
			ResetBody(RearWheelBody, new Vector2(position.x + rearWheelJoint.anchor.x,
													position.y + rearWheelJoint.anchor.y));
		}

        private float DistanceFromGroundToWheel(GameObject wheelBody, float wheelRadius)
        {
			Vector3 position = wheelBody.transform.position;
            float distance = DistanceFromGroundToWheel(position, wheelRadius);

            return distance;
        }

        /// <summary>
        /// Also probes halfway between the wheels, using the average radius, so a bump under the
        /// chassis is taken into account.
        /// </summary>
        private float DistanceFromGroundToBetweenWheels()
        {
            Vector3 frontWheelPosition = FrontWheelBody.transform.position;
            Vector3 rearWheelPosition = RearWheelBody.transform.position;
            var position = (frontWheelPosition + rearWheelPosition) / 2f;
			var distance = DistanceFromGroundToWheel(position, (frontWheelRadius + rearWheelRadius) / 2f);

            return distance;
        }

        /// <summary>
        /// The ray starts 1 unit above the wheel's lowest point and searches 11 units down;
        /// subtracting 1 gives the gap from that lowest point. For example, a centre at y 5 with
        /// radius 0.5 over ground at y 2 gives a hit at 3.5, so the gap is 2.5. A miss reports
        /// distance 0, so the gap is −1.
        /// </summary>
        private float DistanceFromGroundToWheel(Vector3 position, float radius)
        {
            var upper = new Vector2(position.x, position.y + 1f - radius);
			float distance = GetDistanceDownToGround(11f, upper);
            distance -= 1f;

            return distance;
        }
		/// <summary>
		/// Virtual so the ground probe can be replaced in a subclass.
		/// </summary>
		protected virtual float GetDistanceDownToGround(float depthToSearch, Vector2 above)
		{
			return Physics2D.Raycast(above, Vector2.down, depthToSearch, groundLayerMask).distance;
		}
        #endregion

        #region Collision detection
        /// <summary>
        /// Airborne means that neither wheel nor the body touches the ground layer.
        /// </summary>
        public bool IsAirborne()
        {
            return !IsTouchingGroundWithWheels() && !isTouchingGroundWithBody;
        }

        public bool IsTouchingGroundWithWheels() 
        {
            return isTouchingGroundWithRearWheel || isTouchingGroundWithFrontWheel;
        }

        public bool IsDoingWheelie() 
        {
            return isTouchingGroundWithRearWheel && !isTouchingGroundWithFrontWheel;
        }

        /// <summary>
        /// DeltaAngle maps the z angle into −180..180; for example, 200° becomes −160°, and its
        /// magnitude above 90 counts as upside down.
        /// </summary>
        public bool IsUpsideDownTouchingGround() 
        {
            return isTouchingGroundWithBody &&
				Mathf.Abs(Mathf.DeltaAngle(0, carBody.transform.eulerAngles.z)) > 90.0f;
        }

        /// <summary>
        /// Virtual so the contact test can be replaced in a subclass.
        /// </summary>
        protected virtual bool BodyTouchesGround(Rigidbody2D rigidbodyToTest)
        {
			return rigidbodyToTest.IsTouchingLayers(groundLayerMask);
        }

        private void UpdateTouchingGroundState()
        {
			isTouchingGroundWithFrontWheel = BodyTouchesGround(frontWheelRigidbody);
            isTouchingGroundWithRearWheel = BodyTouchesGround(rearWheelRigidbody);
            isTouchingGroundWithBody = BodyTouchesGround(carRigidbody);
        }
        #endregion

        #region motor/gear handling
        bool IsReversing()
        {
            return currentGear == 0;
        }

        /// <summary>
        /// In the air, Right and Left spin the body while the spin stays under the growing cap. The
        /// wheel motors then get a target speed and a torque limit chosen from three cases:
        /// coasting, braking or driving.
        /// </summary>
        void UpdateMotors()
        {
            var input = EffectiveInput();
            // Rotate when in the air
            if (!IsTouchingGroundWithWheels()) 
            {
                // Changing the input resets the cap to 1 rad/s, so each new spin starts gently.
                if (input == prevInput)
                {
                    angularVelocityLimit = Mathf.Min(angularVelocityLimit + AngularVelocityIncreasePerFrame,
                                                     MaxAngularVelocityLimit);
                }
                else
                {
                    angularVelocityLimit = InitialAngularVelocityLimit;
                }

				float carAngularVelocityRadiansPerSecond = carRigidbody.angularVelocity * Mathf.Deg2Rad;
                if (input == CarInput.Right && carAngularVelocityRadiansPerSecond < angularVelocityLimit)
                {
                    carRigidbody.AddTorque(RotateCarTorque);
                } 
                else if (input == CarInput.Left && -carAngularVelocityRadiansPerSecond < angularVelocityLimit)
                {
                    carRigidbody.AddTorque(-RotateCarTorque);
                }
            } 
            else 
            {
                angularVelocityLimit = InitialAngularVelocityLimit;
            }

			float targetAngularVelocityRadiansPerSecond, rearWheelTorque, frontWheelTorque;
			float rearWheelLinearVelocity, frontWheelLinearVelocity;

            // With no input, both motors aim for zero speed with the lighter engine-braking
            // torque; the handbrake instead falls through to the braking case, because it forces
            // IsBraking.
            if (input == CarInput.None && !Handbrake) 
			{
				targetAngularVelocityRadiansPerSecond = 0f;
                rearWheelTorque = frontWheelTorque = EngineBrakingTorqueAtWheels;
            } 
			else if (IsBraking) 
			{
				targetAngularVelocityRadiansPerSecond = 0f;
                rearWheelTorque = RearWheelBrakingTorque;
				frontWheelTorque = FrontWheelBrakingTorque;
            } 
			else 
			{
				// Forward gears give a negative target and reverse a positive one. For example,
				// gear 1 at 6000 RPM gives 628.3 / (3.5 × 5.4) ≈ 33.2 rad/s, so the target is
				// −33.2.
				targetAngularVelocityRadiansPerSecond = 
					-WheelAngularVelocityForEngineRPM(RedlineRPM, currentGear);
				rearWheelLinearVelocity = CalculateLinearVelocityForTorquePenalty(rearWheelRigidbody, rearWheelRadius);
				frontWheelLinearVelocity = CalculateLinearVelocityForTorquePenalty(frontWheelRigidbody, frontWheelRadius);
				
				float frontWheelSplit, rearWheelSplit;
				CalculateWheelSplit(out frontWheelSplit, out rearWheelSplit, rearWheelLinearVelocity, frontWheelLinearVelocity);
				
				float linearVelocityPenaltyReference = Mathf.Min(rearWheelLinearVelocity, frontWheelLinearVelocity);
                // For example, with the slower wheel at 10 units/s the factor is 0.2 × 10 / 20 =
                // 0.1, so 90% of WheelTorque is used; in gear 1 that is 0.9 × 275 × 3.5 × 5.4 ×
                // 0.75 ≈ 3508.
                var penaltyFactor = EngineTorquePenaltyFactor * Mathf.Min(SpeedOfMaxEngineTorquePenalty, linearVelocityPenaltyReference) / SpeedOfMaxEngineTorquePenalty;
				var effectiveWheelTorque = ((1 - penaltyFactor)) * WheelTorque();

				// In reverse both the target and WheelTorque are negative, so multiplying by −1
				// keeps maxMotorTorque positive.
				float reverseFactor = (targetAngularVelocityRadiansPerSecond < 0) ? 1 : -1;
				rearWheelTorque = effectiveWheelTorque * rearWheelSplit * reverseFactor;
				frontWheelTorque = effectiveWheelTorque * frontWheelSplit * reverseFactor;
			}

			// JointMotor2D is a struct, so it is copied, changed and assigned back to the joint.
			JointMotor2D rearMotor = rearWheelJoint.motor;
			rearMotor.maxMotorTorque = rearWheelTorque;
			rearMotor.motorSpeed = targetAngularVelocityRadiansPerSecond * Mathf.Rad2Deg;
			rearWheelJoint.motor = rearMotor;

			JointMotor2D frontMotor = frontWheelJoint.motor;
			frontMotor.maxMotorTorque = frontWheelTorque;
			frontMotor.motorSpeed = targetAngularVelocityRadiansPerSecond * Mathf.Rad2Deg;
			frontWheelJoint.motor = frontMotor;

            prevInput = input;
        }

		/// <summary>
		/// Tyre surface speed, |radius × angular velocity|, always non-negative.
		/// </summary>
		float CalculateLinearVelocityForTorquePenalty(Rigidbody2D rigidbody, float wheelRadius)
		{
			float wheelAngularVelocityRadiansPerSecond = rigidbody.angularVelocity * Mathf.Deg2Rad;
			float wheelLinearVelocity = Mathf.Abs(wheelRadius * wheelAngularVelocityRadiansPerSecond);
			
			return wheelLinearVelocity;
		}

		/// <summary>
		/// Gives more torque to the slower wheel to limit wheelspin. For example, front 3 and rear
		/// 2 give a gap of 1, so the rear gets 0.5 + 0.5 × 1/2 = 0.75 and the front 0.25. Once the
		/// gap reaches 2, all torque goes to the slower wheel.
		/// </summary>
		void CalculateWheelSplit(out float frontWheelSplit, out float rearWheelSplit,
		                         float rearWheelLinearVel, float frontWheelLinearVel)
		{
			if (frontWheelLinearVel > rearWheelLinearVel)
			{
				var linearVelocityDifference = 
					Mathf.Min(MaxWheelLinearVelocityDifference, frontWheelLinearVel - rearWheelLinearVel);
				rearWheelSplit = 0.5f + 0.5f * linearVelocityDifference / MaxWheelLinearVelocityDifference;
				frontWheelSplit = 1 - rearWheelSplit;
			} 
			else if (rearWheelLinearVel > frontWheelLinearVel) 
			{
				var linearVelocityDifference = 
					Mathf.Min(MaxWheelLinearVelocityDifference, rearWheelLinearVel - frontWheelLinearVel);
				frontWheelSplit = 0.5f + 0.5f * linearVelocityDifference / MaxWheelLinearVelocityDifference;
				rearWheelSplit = 1 - frontWheelSplit;
			} 
			else 
			{
				frontWheelSplit = rearWheelSplit = 0.5f;
			}
		}
        #endregion

        #region Air friction and rocket
        float TotalMass()
        {
            return carRigidbody.mass + rearWheelRigidbody.mass + frontWheelRigidbody.mass;
        }

        /// <summary>
        /// Quadratic drag on the body; for example, a total mass of 1000 at speed 10 gives 1000 ×
        /// 0.0025 × 100 = 250 against the motion. At rest, the normalized velocity is zero and so
        /// is the force.
        /// </summary>
        private void UpdateAirFriction() 
        {
            Vector2 velocity = carRigidbody.velocity;
            var vel = velocity.magnitude;
            vel *= vel;
            var force = TotalMass() * AirFrictionPerKg * vel * -velocity.normalized;
            carRigidbody.AddForce(force);
        }

        private void UpdateRocket() 
        {
            if (!RocketEnabled) 
            {
                return;
            }

            // Pushes along the car's local x axis, tilted slightly upward by the 0.05 y component,
            // then scaled by mass.
            Vector2 force = carRigidbody.GetRelativeVector(new Vector2(1, .05f));
            force.Normalize();

            var deltaVector = TotalMass() * RocketBoostPerKg * force;
            carRigidbody.AddForce(deltaVector);
        }
        #endregion

        #region stats
        /// <summary>
        /// Counts race time only between the start and the finish, then tracks the current jump and
        /// updates the top speed.
        /// </summary>
        void UpdateStats()
        {
            // Update time elapsed (if game started & not finished yet)
            if (HasStarted && !hasPassedFinishLine)
            {
                ElapsedRaceTime += Time.fixedDeltaTime;
            }

            if (IsAirborne())
            {
                // We are "airborne"
                if (!isJumping)
                {
                    isJumping = true;
                    currentJumpAirTime = 0;
                    currentJumpAirTimeStage = 0;
                    jumpStartPosition = carBody.transform.position;
                    currentJumpAngle = 0f;
                    previousJumpAngle = carBody.transform.eulerAngles.z;
                }

                // DeltaAngle handles the wrap at 360; for example, going from 350° to 10° adds
                // +20, not −340, so full flips add up.
                currentJumpAngle += Mathf.DeltaAngle(previousJumpAngle, carBody.transform.eulerAngles.z);
                previousJumpAngle = carBody.transform.eulerAngles.z;
                currentJumpAirTime += Time.fixedDeltaTime;

                // Each stage fires once per jump, paying 1, 2 and then 3 XP at 2.5, 3.5 and 4.5 s,
                // so one long jump earns at most 6.
                switch (currentJumpAirTimeStage)
                {
                    case 0:
                        if (currentJumpAirTime >= MinimumAirTime + 2.0f)
                        {
                            AddBonusForAirTime(1);
                            currentJumpAirTimeStage++;
                        }
                        break;
                    case 1:
                        if (currentJumpAirTime >= MinimumAirTime + 3.0f)
                        {
                            AddBonusForAirTime(2);
                            currentJumpAirTimeStage++;
                        }
                        break;
                    case 2:
                        if (currentJumpAirTime >= MinimumAirTime + 4.0f)
                        {
                            AddBonusForAirTime(3);
                            currentJumpAirTimeStage++;
                        }
                        break;
                    default:
                        break;
                }
            } 
            else 
            {
                // A jump only scores when the wheels land; landing on the body alone ends the jump
                // with no distance or flip bonus.
                if (isJumping && IsTouchingGroundWithWheels())
                {
                    // We have just landed
                    if (currentJumpAirTime > MinimumAirTime)
                    {
                        // This was an "actual" jump
                        AirTime += currentJumpAirTime;
                    }

                    var dist = Vector2.Distance(carBody.transform.position, jumpStartPosition);
                    LongestJump = Mathf.Max(LongestJump, dist);

                    // A single flip is worth 5, a double flip 10. We won't count more that 2 flips per jump
                    var angle = Mathf.Abs(currentJumpAngle);
                    // More than 180° of total rotation pays 5, and more than 540° pays 10.
                    if (angle > 180f)
                    {
                        AddBonusForFlip(angle > 540f ? 10 : 5);
                    }
                }
                isJumping = false;
            }

            TopSpeed = Mathf.Max(TopSpeed, carRigidbody.velocity.magnitude);
        }

		/// <summary>
		/// Adds the XP first, then raises the event, so listeners see the updated BonusXP.
		/// </summary>
		private void AddBonusForAirTime(int xp)
		{
			AddBonus(xp);
			
			if (OnAirtimeBonus != null)
			{
				OnAirtimeBonus(xp);
			}
		}

		/// <summary>
		/// Virtual so flip scoring can be changed in a subclass.
		/// </summary>
		protected virtual void AddBonusForFlip(int xp)
		{
			AddBonus(xp);
			
			if (OnFlipBonus != null)
			{
				OnFlipBonus(xp);
			}
		}

		private void AddBonus(int xp)
		{
			BonusXP += xp;
		}

		private void UpdateStatsGameObjectProperties()
        {
			/* Removed as stats are read via Animator */
		}

        /// <summary>
        /// Runs once per race; it locks the brake and masks the input, which also stops
        /// ElapsedRaceTime from growing.
        /// </summary>
        private void PassedFinishLine()
        {
            if (!hasPassedFinishLine)
            {
                hasPassedFinishLine = true;
                Handbrake = true;
                enableInput = false;

                UpdateStatsGameObjectProperties();

                if (OnCarPassedFinishLine != null)
                {
                    OnCarPassedFinishLine();
                }
            }
        }
        #endregion

        /// <summary>
        /// Torque at the wheels, signed by the gear ratio; in gear 1 it is 275 × 3.5 × 5.4 × 0.75 ≈
        /// 3898.
        /// </summary>
        float WheelTorque() 
		{
            return EffectiveEngineTorque() * gearRatios[currentGear] * DifferentialRatio * TransmissionEfficiency;
        }

        /// <summary>
        /// Only shifts on the ground. The direction switches between gears 0 and 1 are checked
        /// before the RPM shifts, and they only apply when the car is not braking, that is, when it
        /// is slower than 3 units/s.
        /// </summary>
        void CheckGear() 
        {
            if (!IsTouchingGroundWithWheels()) 
            {
                return;
            }

			float rpm = EngineRPM();
			CarInput input = EffectiveInput();

			if (currentGear == 1 && input == CarInput.Left && !IsBraking) 
            {
                currentGear = 0;
			}
            else if (currentGear == 0 && input == CarInput.Right && !IsBraking) 
            {
                currentGear = 1;
			}
			else if (rpm > UpshiftRPM && currentGear < 4 && currentGear > 0) 
            {
                currentGear++;
			}
			else if (rpm < DownshiftRPM && currentGear > 1)
			{
                currentGear--;
			}
		}

		void TurnCarRightWay()
		{
			SetPositionOnGround(PositionOfLastPassedCheckpoint());
		}

		/// <summary>
		/// Virtual, and it searches the scene by name on every call.
		/// </summary>
		protected virtual Vector3 GetStartPosition()
		{
			return GameObject.Find (StartGameObjectName).transform.position;
		}

		/// <summary>
		/// Keeps the original z, clears the rotation and stops all motion, so a reset car does not
		/// carry its previous momentum.
		/// </summary>
		void ResetBody(GameObject body, Vector2 position)
		{
			body.transform.position = new Vector3(position.x, position.y, body.transform.position.z);		
			body.transform.rotation = Quaternion.identity;
			Rigidbody2D rigidbody = body.GetComponent<Rigidbody2D>();
			rigidbody.angularVelocity = 0;
			rigidbody.velocity = Vector2.zero;
		}

		float WheelLinearVelocityForEngineAngularVelocity(float angularVelocity, int gear)
		{
			float wheelAngularVelocity = WheelAngularVelocityForEngineAngularVelocity(angularVelocity, gear);
			float wheelLinearVelocity = rearWheelRadius * wheelAngularVelocity;
			return wheelLinearVelocity;
		}

		/// <summary>
		/// Divides engine angular speed by the gear and differential ratios.
		/// </summary>
		float WheelAngularVelocityForEngineAngularVelocity(float angularVelocity, int gear)
		{
			var wheelAngularVelocity = angularVelocity / (gearRatios[gear] * DifferentialRatio);
			return wheelAngularVelocity;
		}

		/// <summary>
		/// Converts RPM to rad/s; for example, 6000 RPM is 6000 × 2π / 60 ≈ 628.3.
		/// </summary>
		float WheelAngularVelocityForEngineRPM(float rpm, int gear)
		{
			float angularVelocity = rpm * 2.0f * Mathf.PI / 60;
			return WheelAngularVelocityForEngineAngularVelocity(angularVelocity, gear);
		}

		/// <summary>
		/// Wheel-stop circles on their own layer are sorted into front and rear by the sign of
		/// their x offset. Each one becomes a max-distance-only joint, which works like a rope
		/// limiting how far its wheel can drop from the body.
		/// </summary>
		void ReplaceWheelStopCollidersWithMaxDistanceJoints() 
		{
			CircleCollider2D[] circleColliders = gameObject.GetComponentsInChildren<CircleCollider2D>();
			CircleCollider2D frontWheelStopCollider = null, rearWheelStopCollider = null;

			foreach (var collider in circleColliders) 
			{
				if (collider.gameObject.layer == wheelStopLayer) 
				{
					var offset = collider.offset;
					if (offset.x > 0)
					{
						frontWheelStopCollider = collider;
					}
					else 
					{
						rearWheelStopCollider = collider;
					}
				}
			}

			var frontWheelStopJoint = gameObject.AddComponent<DistanceJoint2D>();
			frontWheelStopJoint.autoConfigureConnectedAnchor = false;
			frontWheelStopJoint.autoConfigureDistance = false;
			frontWheelStopJoint.connectedBody = frontWheelRigidbody;
			frontWheelStopJoint.maxDistanceOnly = true;
			frontWheelStopJoint.anchor = frontWheelJoint.anchor;
			frontWheelStopJoint.connectedAnchor = frontWheelJoint.connectedAnchor;
			// The allowed length is the stop circle's y minus the wheel's local y, less both
			// radii: the travel before the wheel would reach the stop.
			frontWheelStopJoint.distance = (frontWheelStopCollider.offset.y - 
			                                           FrontWheelBody.transform.localPosition.y - 
			                                           frontWheelStopCollider.radius - 
			                                           frontWheelRadius);

			var rearWheelStopJoint = gameObject.AddComponent<DistanceJoint2D>();
			rearWheelStopJoint.autoConfigureConnectedAnchor = false;
			rearWheelStopJoint.autoConfigureDistance = false;
			rearWheelStopJoint.connectedBody = rearWheelRigidbody;
			rearWheelStopJoint.maxDistanceOnly = true;
			rearWheelStopJoint.anchor = rearWheelJoint.anchor;
			rearWheelStopJoint.connectedAnchor = rearWheelJoint.connectedAnchor;
			rearWheelStopJoint.distance = (rearWheelStopCollider.offset.y - 
			                                          RearWheelBody.transform.localPosition.y - 
			                                          rearWheelStopCollider.radius - 
			                                          rearWheelRadius);

			// The colliders are no longer needed once the joints hold the limit.
			Destroy(rearWheelStopCollider.gameObject);
			Destroy(frontWheelStopCollider.gameObject);
		}
		#region Audio components
		private void AddCarSoundComponent(string engineSoundAsset, float volume, bool startEngineAtSustainPoint)
		{
            CarSoundPlayer carSoundPlayer = gameObject.AddComponent<CarSoundPlayer>();
			carSoundPlayer.EngineAsset = engineSoundAsset;
			carSoundPlayer.Volume = volume;
			carSoundPlayer.StartEngineAtSustainPoint = startEngineAtSustainPoint;
		}

		/// <summary>
		/// Adds a crash player to the body and to each wheel; all three play at the car body's
		/// transform.
		/// </summary>
		private void AddCrashAndLandingSoundComponents(float volume)
		{
			// Car body
			CrashSoundPlayer bodyCrashSoundPlayer = gameObject.AddComponent<CrashSoundPlayer>();
			bodyCrashSoundPlayer.Volume = volume;
			bodyCrashSoundPlayer.SoundPosition = transform;

            // Front wheel
            CrashSoundPlayer frontWheelCrashSoundPlayer = FrontWheelBody.AddComponent<CrashSoundPlayer>();
            frontWheelCrashSoundPlayer.Volume = volume;
            frontWheelCrashSoundPlayer.SoundPosition = transform;

            // Rear wheel
            CrashSoundPlayer rearWheelCrashSoundPlayer = RearWheelBody.AddComponent<CrashSoundPlayer>();
            rearWheelCrashSoundPlayer.Volume = volume;
            rearWheelCrashSoundPlayer.SoundPosition = transform;
        }
        #endregion

        /// <summary>
        /// One shared PowerupControl on the body, with a forwarder on each wheel, so pickups
        /// touched by either wheel reach it.
        /// </summary>
        void AddPowerupComponent()
		{
            // Create a common PowerupControl and add a WheelPowerupControl that pass powerups to PowerupControl on both wheels
            var powerupControl = gameObject.AddComponent<PowerupControl>();

			var frontWheelPowerupControl = FrontWheelBody.AddComponent<WheelPowerupControl>();
			frontWheelPowerupControl.PowerupControl = powerupControl;

			var rearWheelPowerupControl = RearWheelBody.AddComponent<WheelPowerupControl>();
			rearWheelPowerupControl.PowerupControl = powerupControl;
		}

		/// <summary>
		/// Only adds the brake light controller when back lights are assigned.
		/// </summary>
		void AddBrakeLightControlComponent()
		{
			if (BackLights != null)
            {
                BackLights.AddComponent<BrakeLightControl>();
            }
		}

		/// <summary>
		/// If the name has no sprite, the wheel is left unchanged.
		/// </summary>
		private void SetNewWheelSprite(SpriteRenderer wheelSpriteRenderer, string spriteName)
		{
			// Get the new sprite for the wheel
			Sprite newSprite = wheelContainer.GetWheelBySpriteName(spriteName);
			if (newSprite == null) 
			{
				return;
			}

            // Resize the wheel collider if the image sizes differs
            wheelSpriteRenderer.transform.localScale *= (wheelSpriteRenderer.sprite.rect.height / newSprite.rect.height);

            //Set the sprite
            wheelSpriteRenderer.sprite = newSprite;
		}
            
		/// <summary>
		/// Does nothing when the object is missing or has no ParticleSystem.
		/// </summary>
		private void StartOrStopParticles(GameObject gameObjectWithParticleSystem, bool shouldStart, bool alreadyStarted)
		{
			if (gameObjectWithParticleSystem == null) 
			{
				return;
			}

			if (gameObjectWithParticleSystem.GetComponent<ParticleSystem>() == null) 
			{
				return;
			}
			
			// NOTE: This does not work in Android player on Unity 4.6.3, due to bug https://fogbugz.unity3d.com/default.asp?716808_d3ka8uehkr0mgcpq 
			// Workaround is to deactivate parent prior to manipulating transition angle	
			if (shouldStart) 
			{	
				// Reactivating the object with playOnAwake set restarts the emitter.
				if (!alreadyStarted) 
				{
					gameObjectWithParticleSystem.SetActive(false);
					gameObjectWithParticleSystem.GetComponent<ParticleSystem>().playOnAwake = true;
					gameObjectWithParticleSystem.SetActive(true);
				}
			} 
			else 
			{	
				// Stop is called now and again through ExecuteNextFrame.
				gameObjectWithParticleSystem.GetComponent<ParticleSystem>().Stop();
				this.ExecuteNextFrame(gameObjectWithParticleSystem.GetComponent<ParticleSystem>().Stop, 2);
			}
		}

	}
}
