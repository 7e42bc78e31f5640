/*
 * Switches between the app's main screens by activating one assigned page object and deactivating
 * the others. The parameterless Show methods are shortcuts that pass one of the page fields to
 * ShowOnly.
 */
using UnityEngine;

namespace JalriTor.UI.Navigation
{
    public class PageRouter : MonoBehaviour
        {
            [Header("Pages")]
            public GameObject pageEmptyState;
            public GameObject pageSetup;
            public GameObject pageScoring;
            public GameObject pageScorecard;
            public GameObject pageLimitedCover;

            public void Awake()
            {
                // Keeps the player updating while the application window does not have focus.
                Application.runInBackground = true; 
            }

            /// <summary>
            /// Unassigned page fields are skipped. Passing null, or an object that is none of the
            /// four checked fields, leaves all of them inactive.
            /// </summary>
            public void ShowOnly(GameObject page)
            {
                if (pageEmptyState != null) pageEmptyState.SetActive(page == pageEmptyState);
                if (pageSetup != null) pageSetup.SetActive(page == pageSetup);
                if (pageScoring != null) pageScoring.SetActive(page == pageScoring);
                if (pageScorecard != null) pageScorecard.SetActive(page == pageScorecard);
            }

            public void ShowEmpty() => ShowOnly(pageEmptyState);
            public void ShowSetup() => ShowOnly(pageSetup);
            public void ShowScoring() => ShowOnly(pageScoring);
            public void ShowScorecard() => ShowOnly(pageScorecard);
        }
}
