/*
 * Unity component that exports a match's HTML scorecard when the static Match.OnMatchCompleted
 * event fires and can then open it. It subscribes in OnEnable and unsubscribes in OnDisable, so
 * only enabled instances react. A PlayerPrefs flag keyed by MatchId stops repeat exports.
 */
using JalriTor.Core.Model;
using UnityEngine;

namespace JalriTor.Core.Services
{
    public class MatchSummaryAutoExport : MonoBehaviour
    {
        /// <summary>
        /// When ticked in the Inspector, the exported file is opened right after it is written.
        /// </summary>
        [Header("Export Options")]
        [SerializeField] private bool autoOpenAfterExport = true;

        private void OnEnable()
        {
            Match.OnMatchCompleted += HandleMatchCompleted;
        }

        private void OnDisable()
        {
            // Removing the handler keeps the static event from holding on to a disabled or
            // destroyed component.
            Match.OnMatchCompleted -= HandleMatchCompleted;
        }

        private void HandleMatchCompleted(Match match)
        {
            if (match == null) return;

            // Prevent duplicate export if event fires twice
            string key = "exported_summary_" + match.MatchId;
            // The flag is saved in PlayerPrefs, so a match exported once is skipped even after the
            // app restarts.
            if (PlayerPrefs.GetInt(key, 0) == 1)
                return;

            string pathsc = MatchScorecardExporter.ExportHtml(match);

            // The flag is set only after ExportHtml returns, so a failed export can be tried again
            // on a later event.
            PlayerPrefs.SetInt(key, 1);
            PlayerPrefs.Save();

            if (autoOpenAfterExport)
                MatchSummaryExporter.OpenHtmlInBrowser(pathsc);
        }
    }
}
