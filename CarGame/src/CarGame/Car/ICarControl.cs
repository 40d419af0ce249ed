/*
 * Defines the three-way steering input and the contract for a car controller. The lower-case
 * gameObject property and the Awake, Start, FixedUpdate and OnTriggerEnter2D methods follow
 * Unity's component member names, so a MonoBehaviour can implement the interface directly. Callers
 * drive the car through Input, Handbrake and the two boost flags, and read race statistics back
 * through the read-only getters.
 */
using UnityEngine;
using System;
using CarGame.Car.GameState;

namespace CarGame.Car
{
    public enum CarInput
    {
        None,
        Left,
        Right,
    }

    public interface ICarControl
    {
        event Action OnCarReset;

        event Action OnCarPassedFinishLine;

        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("StyleCop.CSharp.NamingRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Field must be named as in the Component class")]
        GameObject gameObject { get; }

        CarInput Input { get; set; }

        bool Handbrake { get; set; }

        bool RocketEnabled { get; set; }

        bool NitroEnabled { get; set; }

        float ElapsedRaceTime { get; }

        float EngineLoad { get; }

        bool HasStarted { get; }

        float AirTime { get; }

        float TopSpeed { get; }

        float LongestJump { get; }

        void Awake();

        void Start();

        void FixedUpdate();

        void OnTriggerEnter2D(Collider2D coll);

        void ResetCar();

        void SetCarPosition(Vector2 position);

        void GameFinished();

        void GameStarted();

        float EngineRPM();

        Vector2 PositionOfLastPassedCheckpoint();

        bool IsUpsideDownTouchingGround();
    }
}
