/*
 * Switches between the Game scene and the Menus scene through static entry points, each of which
 * spawns a temporary LevelLoader object to run a coroutine. That object survives the scene change
 * through DontDestroyOnLoad and waits for the asynchronous load to finish. It then sets up the new
 * scene, either by instantiating the level prefab or by telling the MenuViewController where to
 * start, and destroys itself. A static flag holds later loads back until the running one is done.
 */
using CarGame.Model;
using CarGame.Network;
using CarGame.ViewControllers;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CarGame.Level {
    /// <summary>
    /// Loads levels and menu scenes.
    /// </summary>
    public class LevelLoader : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every loader object and serializes their scene loads.
        /// </summary>
        private static bool isLoadingScene;

        /// <summary>
        /// Set before the Game scene starts loading, so it already names the new level while the
        /// load runs.
        /// </summary>
        public static LevelDescription CurrentLevel { get; private set; }

        /// <summary>
        /// Load level as done by game logic, with transition animation
        /// </summary>
        public static void LoadLevel(LevelDescription level)
        {
            // Coroutines need a MonoBehaviour, so each entry point creates a throwaway host
            // object.
            GameObject loaderObject = new GameObject("LevelLoader");
            LevelLoader loader = loaderObject.AddComponent<LevelLoader>();
            loader.Load(level);
        }

        /// <summary>
        /// Instantiate level without transition animation.
        /// </summary>
        public static GameObject InstantiateLevel(LevelDescription level)
        {
            // The prefab path is Levels/<Id>/<Id>; for example, Id "city" gives
            // "Levels/city/city".
            GameObject levelPrefab = Resources.Load<GameObject>("Levels/" + level.Id + "/" + level.Id);
            if (levelPrefab == null) {
                throw new System.InvalidOperationException("Failed loading level " + level.Id);
            }
            // The scenery name is set on the loaded prefab before cloning, so the instance carries
            // it; the prefab root must have a SceneryLoader.
            SceneryLoader sceneryLoader = levelPrefab.GetComponent<SceneryLoader>();
            sceneryLoader.SceneryName = "scenery_" + level.Scenery;
            return Instantiate(levelPrefab);
        }

        /// <summary>
        /// Load the quick game menu as done by game logic, with transition animation
        /// </summary>
        public static void GotoQuickMenu()
        {
            GameObject loaderObject = new GameObject("LevelLoader");
            LevelLoader loader = loaderObject.AddComponent<LevelLoader>();
            loader.StartCoroutine(loader.FadeAndGotoQuickMenu());
        }

        /// <summary>
        /// Load the lobby from an invitation, with transition animation
        /// </summary>
        public static void GotoInviteLobby(string lobbyServer, string lobbyKey)
        {
            GameObject loaderObject = new GameObject("LevelLoader");
            LevelLoader loader = loaderObject.AddComponent<LevelLoader>();
            loader.StartCoroutine(loader.FadeAndGoToInviteLobby(lobbyServer, lobbyKey));
        }

        /// <summary>
        /// Load the rematch lobby, with transition animation
        /// </summary>
        public static void GotoRematchLobby(ILobby lobby, string lobbyKey, LevelDescription level)
        {
            GameObject loaderObject = new GameObject("LevelLoader");
            LevelLoader loader = loaderObject.AddComponent<LevelLoader>();
            loader.StartCoroutine(loader.FadeAndGoToRematchLobby(lobby, lobbyKey, level));
        }

        /// <summary>
        /// Load the main menu
        /// </summary>
        public static void GotoMainMenu()
        {
            GameObject loaderObject = new GameObject("LevelLoader");
            LevelLoader loader = loaderObject.AddComponent<LevelLoader>();
            loader.StartCoroutine(loader.FadeAndGotoMainMenu());
        }

        private void Load(LevelDescription level)
        {
            StartCoroutine(FadeAndLoad(level));
        }

        private IEnumerator FadeAndLoad(LevelDescription level)
        {
            // Without this, loading the Game scene would destroy this object and end the coroutine
            // before the level is instantiated.
            DontDestroyOnLoad(gameObject);
            CurrentLevel = level;

            // Launch async scene load.
            Coroutine wait = StartCoroutine(LoadSceneAsyncWithFadeOut("Game"));
            // Yielding the started Coroutine resumes only once the scene load has fully finished.
            yield return wait;

            // Instantiate level.
            InstantiateLevel(level);

            // The instantiated level is not kept; the loader's work ends here.
            Destroy(gameObject);
        }

        private IEnumerator FadeAndGotoQuickMenu()
        {
            DontDestroyOnLoad(gameObject);

            // Yielding the IEnumerator runs it as a nested coroutine and resumes after it
            // completes.
            yield return LoadSceneAsyncWithFadeOut("Menus");

            // Searched only after the load completes, because the controller lives in the Menus
            // scene.
            MenuViewController menuViewController = FindObjectOfType<MenuViewController>();
            menuViewController.StartOnQuickGameMenu = true;

            Destroy(gameObject);
        }

        private IEnumerator FadeAndGoToInviteLobby(string lobbyServer, string lobbyKey)
        {
            DontDestroyOnLoad(gameObject);

            yield return LoadSceneAsyncWithFadeOut("Menus");

            MenuViewController menuViewController = FindObjectOfType<MenuViewController>();
            menuViewController.StartInInviteLobby(lobbyServer, lobbyKey);

            Destroy(gameObject);
        }

        private IEnumerator FadeAndGoToRematchLobby(ILobby lobby, string lobbyKey, LevelDescription level)
        {
            // The lobby object is kept alive too, so the same lobby can be handed to the menu
            // controller; only the loader object is destroyed afterwards.
            DontDestroyOnLoad(lobby.GetGameObject());
            DontDestroyOnLoad(gameObject);

            yield return LoadSceneAsyncWithFadeOut("Menus");

            MenuViewController menuViewController = FindObjectOfType<MenuViewController>();
            menuViewController.StartInRematchLobby(lobby, lobbyKey, level);

            Destroy(gameObject);
        }

        private IEnumerator FadeAndGotoMainMenu()
        {
            DontDestroyOnLoad(gameObject);

            yield return LoadSceneAsyncWithFadeOut("Menus");

            Destroy(gameObject);
        }

        private IEnumerator LoadSceneAsyncWithFadeOut(string sceneName)
        {
            // Wait until a previous scene load has finished.
            yield return new WaitWhile(() => isLoadingScene);

            // The flag is taken only after the wait, so a queued loader proceeds once the previous
            // one has cleared it.
            isLoadingScene = true;
            try
            {
                Debug.Log("Calling SceneManager.LoadSceneAsync(" + sceneName + ")");
                AsyncOperation async = SceneManager.LoadSceneAsync(sceneName);

                // Polls once per frame until the scene is fully loaded and activated.
                while (!async.isDone)
                {
                    yield return null;
                }
            }
            finally
            {
                Debug.Log("Finished loading the scene " + sceneName);
                // Clearing the flag in finally means an exception during the load still lets
                // queued loaders continue.
                isLoadingScene = false;
            }
        }
    }
}
