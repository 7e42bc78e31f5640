/*
 * Single loading overlay kept across scene loads. The first instance to wake becomes Current and
 * survives scene changes, and any later instance destroys its own GameObject. Callers use
 * Current.Show with a message, then Hide when loading ends.
 */
using TMPro;
using UnityEngine;

namespace JalriTor.UI.Common
{
    public class SceneLoadingOverlay : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text loadingText;

        public static SceneLoadingOverlay Current { get; private set; }

        private void Awake()
        {
            // A second overlay, for example from reloading a scene that contains one, removes
            // itself so only one remains.
            if (Current != null && Current != this)
            {
                Destroy(gameObject);
                return;
            }

            Current = this;
            DontDestroyOnLoad(gameObject);
            // Starts hidden; without a separate root, this deactivates the overlay's own
            // GameObject.
            Hide();
        }

        /// <summary>
        /// Sets the message, defaulting to "Loading...", then activates the root or, if none is
        /// assigned, this GameObject.
        /// </summary>
        public void Show(string msg = "Loading...")
        {
            if (loadingText != null)
            {
                loadingText.text = msg;
            }

            if (root != null)
            {
                root.SetActive(true);
            }
            else
            {
                gameObject.SetActive(true);
            }
        }

        public void Hide()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}
