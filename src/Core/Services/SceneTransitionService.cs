/*
 * A single scene loader that survives scene changes and loads scenes asynchronously behind a
 * loading overlay. Awake keeps the first instance and destroys any later one. The load routine
 * shows the overlay if there is one, waits a frame, starts the load, waits until it finishes, and
 * hides the overlay.
 */
using System.Collections;
using JalriTor.UI.Common;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalriTor.Core.Services
{
    public class SceneTransitionService : MonoBehaviour
    {
        public static SceneTransitionService Current { get; private set; }

        /// <summary>
        /// A later instance destroys its whole GameObject, so Current stays the first one.
        /// </summary>
        private void Awake()
        {
            if (Current != null && Current != this)
            {
                Destroy(gameObject);
                return;
            }

            Current = this;
            DontDestroyOnLoad(gameObject);
        }

        /// <summary>
        /// The coroutine runs on this persistent object, so the scene load it starts does not stop
        /// it.
        /// </summary>
        public void LoadSceneWithOverlay(string sceneName, string loadingMessage = "Loading...")
        {
            StartCoroutine(LoadSceneRoutine(sceneName, loadingMessage));
        }

        private IEnumerator LoadSceneRoutine(string sceneName, string loadingMessage)
        {
            if (SceneLoadingOverlay.Current != null)
            {
                SceneLoadingOverlay.Current.Show(loadingMessage);
            }

            // Waiting one frame lets the overlay draw before the load starts.
            yield return null;

            AsyncOperation op = SceneManager.LoadSceneAsync(sceneName);

            // If Unity cannot start the load, for example for an unknown scene, it returns null.
            // The overlay is then hidden so it does not stay on screen.
            if (op == null)
            {
                Debug.LogError("[JalriTor] Failed to begin async scene load for '" + sceneName + "'.");

                if (SceneLoadingOverlay.Current != null)
                {
                    SceneLoadingOverlay.Current.Hide();
                }

                yield break;
            }

            while (!op.isDone)
            {
                yield return null;
            }

            if (SceneLoadingOverlay.Current != null)
            {
                SceneLoadingOverlay.Current.Hide();
            }
        }
    }
}
