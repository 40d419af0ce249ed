using UnityEngine;
using System.Collections;
using DG.Tweening;
using System.Collections.Generic;
using System;
using CarGame.Settings;
using CarGame.UI;
using FMODUnity;

namespace CarGame.Car
{
	/// <summary>
	/// Handles powerups.
	/// </summary>
	[RequireComponent(typeof(CarControl))]
	public class PowerupControl : MonoBehaviour {
		private const float NitroDurationInSeconds = 3f;
		private const float RocketDurationInSeconds = 2f;

		private CarControl carControl;
		private GameHud gameHud;
		
		/// <summary>
		/// The currently running coroutine. Store it so we can Stop the coroutine
		/// if the duration changes.
		/// </summary>
		private Coroutine nitroCoroutine;
		/// <summary>
		/// Each powerup has its own handle so re-triggering restarts only that timer.
		/// </summary>
		private Coroutine rocketCoroutine;

		// Keep track of disabled powerups and active animations
		// so we can cancel ongoing tweens and re-enable the colliders
		// if the car is reset before the powerups are returned.
		private readonly List<Collider2D> currentlyDisabledPowerups = new List<Collider2D>(2);
		private readonly List<Tweener> currentlyActiveAnimations = new List<Tweener>(2);
		
		[EventRef]
		public string PickupPowerupSound = "event:/In Game/Pickup Powerup";
		
		/// <summary>
		/// Sets the CarControl for tests.
		/// </summary>
		/// <param name="value">Value.</param>
		public void SetCarControlForTest(CarControl value)
		{
			this.carControl = value;
		}
		
		public void Awake() 
		{
			// Creating and releasing an instance at once only checks that the event path resolves,
			// so a bad path is logged early rather than on pickup.
			try {
				var eventInstance = RuntimeManager.CreateInstance(this.PickupPowerupSound);
				eventInstance.release();
			} catch (Exception e) {
				Debug.LogError("PowerupControl: Error creating pickup sound event.");
				Debug.LogException(e);
			}
		}

		public void Start ()
		{
			this.carControl = this.GetComponent<CarControl> ();
			carControl.OnCarReset += OnCarReset;
			this.gameHud = FindObjectOfType<GameHud> ();
		}

		public void OnDestroy()
		{
			// Start assigns carControl; if the object is destroyed before Start runs, this line
			// throws.
			carControl.OnCarReset -= OnCarReset;
		}

		public void OnTriggerEnter2D(Collider2D coll) 
		{
			if (coll.CompareTag("nitro")) 
			{
				this.ActivateNitro();
			} 
			else if (coll.CompareTag("rocket")) 
			{
				this.ActivateRocket();
			} 
			else if (coll.CompareTag("pickupable_nitro")) 
			{
				// Without a HUD, as in tests, pickups fire at once instead of being stored for a
				// button.
				if (this.gameHud == null)
				{
					ActivateNitro();
				}
				else if (!this.gameHud.IsShowingPowerupButton()) 
				{
					PlayPickupSound();
					this.gameHud.ShowNitroButton();
					StartCoroutine(DisablePowerupForAPeriod(coll));
				}
			} 
			else if (coll.CompareTag("pickupable_rocket")) 
			{
				if (this.gameHud == null)
				{
					ActivateRocket();
				}
				else if (!this.gameHud.IsShowingPowerupButton()) 
				{
					PlayPickupSound();
					this.gameHud.ShowRocketButton();
					StartCoroutine(DisablePowerupForAPeriod(coll));
				}
			}
		}

		/// <summary>
		/// Activates the nitro.
		/// </summary>
		public void ActivateNitro() 
		{
			// Stopping the old timer before restarting keeps its end from switching off the new
			// boost early, so a second pickup extends it to a full duration.
			if (this.nitroCoroutine != null) {
				this.StopCoroutine (this.nitroCoroutine);
			}
			this.nitroCoroutine = this.StartCoroutine (this.ActivateNitroCoroutine ());
		}

		/// <summary>
		/// Activates the rocket.
		/// </summary>
		public void ActivateRocket() 
		{
			if (this.rocketCoroutine != null) {
				this.StopCoroutine (this.rocketCoroutine);
			}
			this.rocketCoroutine = this.StartCoroutine (this.ActivateRocketCoroutine ());
		}

		protected virtual void PlayPickupSound ()
		{
			var settings = new Settings.Settings();
			if (settings.SoundEffectsMuted)
			{
				return;
			}
			
			try
			{
				RuntimeManager.PlayOneShot(this.PickupPowerupSound);	
			}
			catch (Exception)
			{
				Debug.LogWarning("Failed to play powerup pickup sound.");
			}
		}

		/// <summary>
		/// Hides the pickup for about 0.5 s fade, 4.5 s wait and 0.25 s fade-in, each tween listed
		/// so a reset can kill it.
		/// </summary>
		protected virtual IEnumerator DisablePowerupForAPeriod(Collider2D powerupCollider)
		{
			var spriteRenderer = GetSpriteRendererForPowerupCollider(powerupCollider);
			
			this.currentlyDisabledPowerups.Add (powerupCollider);
			
			// The collider's object is switched off, not the sprite, which sits under the parent
			// and stays visible for the fade.
			powerupCollider.gameObject.SetActive(false);

			
			// Fade out the pickup while it's inactive
			var tween = spriteRenderer.DOFade(0f, 0.5f);
			this.currentlyActiveAnimations.Add (tween);
			yield return tween.WaitForCompletion();
			this.currentlyActiveAnimations.Remove (tween);
			
			// Stay hidden for a while before respawning
			yield return new WaitForSeconds(4.5f);
			
			// Respawn
			tween = EnableAndFadeIn(powerupCollider, spriteRenderer);
			this.currentlyActiveAnimations.Add (tween);
			yield return tween.WaitForCompletion();
			this.currentlyActiveAnimations.Remove (tween);
			
			this.currentlyDisabledPowerups.Remove(powerupCollider);
		}

		private IEnumerator ActivateNitroCoroutine ()
		{
			this.carControl.NitroEnabled = true;
			yield return new WaitForSeconds(PowerupControl.NitroDurationInSeconds);
			this.carControl.NitroEnabled = false;
		}

		private IEnumerator ActivateRocketCoroutine ()
		{
			this.carControl.RocketEnabled = true;
			yield return new WaitForSeconds(PowerupControl.RocketDurationInSeconds);
			this.carControl.RocketEnabled = false;
		}
		
		/// <summary>
		/// Returns the SpriteRenderer for the powerup collider.
		/// By convention, this sprite renderer belongs to a child of the parent of the GameObject that
		/// holds the pickup collider.
		/// 
		/// <group>powerup_rocket
		///   loot_boost_rocket* (trigger collider)
		///   [the sprite renderer may belong to a child of loot_boost_rocket, but is just assumed to exist]  
		/// </group>
		/// </summary>
		/// <returns>The sprite renderer for powerup collider.</returns>
		/// <param name="powerupCollider">Powerup collider.</param>
		private SpriteRenderer GetSpriteRendererForPowerupCollider(Collider2D powerupCollider)
		{
			// Assumes the collider has a parent; a top-level pickup throws here.
			var powerupGameObject = powerupCollider.gameObject.transform.parent.gameObject;
			
			// Sprite might not be a direct child, but it's there!
			return powerupGameObject.GetComponentInChildren<SpriteRenderer>();
		}
		
		private Tweener EnableAndFadeIn(Collider2D powerupCollider, SpriteRenderer spriteRenderer)
		{
			powerupCollider.gameObject.SetActive(true);
			return spriteRenderer.DOFade(1f, 0.25f);
		}

		private void OnCarReset()
		{
			// Stops the boost timers too, but leaves NitroEnabled and RocketEnabled as they were.
			this.StopAllCoroutines ();
			this.CleanupInterruptedCoroutinesAndRespawnAllPowerups ();
		}

		private void CleanupInterruptedCoroutinesAndRespawnAllPowerups()
		{
			// Cancel any ongoing tween
			if (this.currentlyActiveAnimations.Count > 0) {
				foreach (Tweener tween in this.currentlyActiveAnimations) {
					// Kill(false) leaves the alpha where it stopped; the fade-in below brings it
					// back to 1.
					tween.Kill (false);
				}
				this.currentlyActiveAnimations.Clear ();
			}
			
			// Re-enable any powerup pickups
			if (this.currentlyDisabledPowerups.Count > 0) {
				foreach (Collider2D collider in this.currentlyDisabledPowerups) {
					SpriteRenderer spriteRenderer = GetSpriteRendererForPowerupCollider(collider);
					// The fade-ins started here are not listed, so a second reset while they run
					// does not kill them.
					this.EnableAndFadeIn(collider, spriteRenderer);
				}
				this.currentlyDisabledPowerups.Clear ();
			}
		}
	}
}
