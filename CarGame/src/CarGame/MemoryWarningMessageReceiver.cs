/*
 * Persists across scene loads and, on a memory warning, frees avatar RAM and then unloads unused
 * Unity assets.
 */
using UnityEngine;
using System.Collections;
using CarGame.Network;

namespace CarGame
{
	public class MemoryWarningMessageReceiver : MonoBehaviour
	{
		public static void DoMemoryMaintenance()
		{
			Debug.Log("Going to do memory maintenance by unloading unused assets.");
			Resources.UnloadUnusedAssets();
		}

		public void Start()
		{
			DontDestroyOnLoad(this);
		}

		public void ApplicationDidReceiveMemoryWarning(string message)
		{
			StartCoroutine(FreeRam());
		}

		private static IEnumerator FreeRam()
		{
			Debug.LogWarning("Application is using too much RAM. Freeing what we can.");
			AvatarClient.Instance.FreeRam();
			// Yielding the unload operation makes the coroutine wait until unloading ends, so the
			// final log line follows completion.
			yield return Resources.UnloadUnusedAssets();
			Debug.Log("Successfully unloaded unused assets");
		}
	}
}
