/*
 * Home button for the top bar. A click asks the PageRouter to show the empty page, refreshes the
 * optional state controller and then re-checks its own visibility. The button is hidden whenever
 * pageEmptyState is active in the hierarchy, checked on enable and after each click.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.TopBar
{
    public class TopBarHomeController : MonoBehaviour
    {
        [Header("UI")]
        public Button btnHome;

        [Header("Refs")]
        public JalriTor.UI.Navigation.PageRouter router;

        [Header("Optional page refs (for visibility control)")]
        public GameObject pageEmptyState;

        [Header("Optional")]
        public TopBarStateController stateController;

        private void Awake()
        {
            if (btnHome != null)
            {
                btnHome.onClick.RemoveAllListeners();
                btnHome.onClick.AddListener(OnHomeClicked);
            }
        }

        private void OnEnable()
        {
            RefreshVisibility();
        }

        public void RefreshVisibility()
        {
            if (btnHome == null)
                return;

            // With no pageEmptyState assigned, the button is always shown.
            bool isOnEmptyPage = pageEmptyState != null && pageEmptyState.activeInHierarchy;
            btnHome.gameObject.SetActive(!isOnEmptyPage);
        }

        private void OnHomeClicked()
        {
            if (router != null)
            {
                router.ShowEmpty();
            }

            if (stateController != null)
            {
                stateController.Refresh();
            }

            // This runs after ShowEmpty, so the button hides itself if that call has already
            // activated pageEmptyState.
            RefreshVisibility();
        }
    }
}
