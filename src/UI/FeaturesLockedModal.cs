/*
 * Keeps one modal for locked features alive across scene loads, registered in the static Current.
 * Awake destroys any later duplicate, registers the first instance and keeps it through scene
 * changes. It also forces the canvas to a top overlay, wires the close button to Hide and starts
 * hidden. ShowModal and HideModal let code with no reference reach the instance. OnDestroy clears
 * Current only for the registered instance, so destroying a duplicate does not unregister the real
 * one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.UI
{
    public class FeaturesLockedModal : MonoBehaviour
    {
        [SerializeField] private GameObject modalRoot;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private Button closeButton;
        [SerializeField] private Canvas rootCanvas;

        public static FeaturesLockedModal Current { get; private set; }

        private void Awake()
        {
            // The whole duplicate GameObject is destroyed, including any other components on it.
            if (Current != null && Current != this)
            {
                Debug.LogWarning("[FeaturesLockedModal] Duplicate persistent modal found. Destroying duplicate.");
                Destroy(gameObject);
                return;
            }

            Current = this;
            DontDestroyOnLoad(gameObject);

            if (rootCanvas != null)
            {
                rootCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // A high sorting order draws this overlay above overlay canvases that use a lower
                // order.
                rootCanvas.sortingOrder = 9999;
            }

            if (closeButton != null)
            {
                // Clearing first stops Hide from being added twice. Listeners assigned in the
                // inspector are persistent and are not removed by this call.
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(Hide);
            }

            Hide();
        }

        private void OnDestroy()
        {
            if (Current == this)
            {
                Current = null;
            }
        }

        public void Show(string title, string message)
        {
            // Without a root nothing can be shown, so the texts are left unchanged as well.
            if (modalRoot == null)
            {
                Debug.LogError("[FeaturesLockedModal] modalRoot is not assigned.");
                return;
            }

            modalRoot.SetActive(true);

            if (titleText != null)
                titleText.text = title;

            if (messageText != null)
                messageText.text = message;
        }

        public void Hide()
        {
            if (modalRoot != null)
                modalRoot.SetActive(false);
        }

        public static void ShowModal(string title, string message)
        {
            // Logs and does nothing if no instance has run Awake yet.
            if (Current == null)
            {
                Debug.LogError("[FeaturesLockedModal] No persistent modal instance exists.");
                return;
            }

            Current.Show(title, message);
        }

        public static void HideModal()
        {
            if (Current != null)
                Current.Hide();
        }
    }
}
