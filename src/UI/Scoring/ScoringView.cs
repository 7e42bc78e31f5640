/*
 * Holds the Inspector references for the scoring screen: headers, the on-field selection panel,
 * scorecard containers and row prefabs, the scoring buttons and three dialogs. It also holds the
 * next-innings overlay, the totals and ball-by-ball texts, the replay-highlight list, the
 * match-complete modal and the result banner. Its only behaviour is setting the status text and
 * toggling the scoring buttons.
 */
using JalriTor.UI.Scoring.Dialogs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Scoring
{
    public class ScoringView : MonoBehaviour
    {
        [Header("Header")]
        public TMP_Text matchHeaderText;
        public TMP_Text inningsHeaderText;

        [Header("On-field setup panel")]
        public GameObject setupOnFieldPanel;
        public TMP_Dropdown strikerDropdown;
        public TMP_Dropdown nonStrikerDropdown;
        public TMP_Dropdown bowlerDropdown;
        public Button setOnFieldButton;
        public TMP_Text setupHintText;
        public TMP_Text onFieldCurrentlyText;

        [Header("Scorecard containers")]
        public Transform battingContent;
        public Transform bowlingContent;

        [Header("Row Prefabs")]
        public BatsmanRowView batsmanRowPrefab;
        public BowlerRowView bowlerRowPrefab;

        [Header("Buttons")]
        public Button btn0, btn1, btn2, btn3, btn4, btn6;
        public Button btnWd;
        public Button btnNb;
        public Button btnWkt;
        public Button btnUndo;
        public Button btnB;
        public Button btnLb;

        public Button btnSaveHighlight;
        public Button btnScorecard;

        [Header("Dialogs")]
        public WicketDialogView wicketDialog;
        public BowlerDialogView bowlerDialog;
        public ExtrasDialogView extrasDialog;

        [Header("Status")]
        public TMP_Text statusText;

        [Header("Next Innings Overlay")]
        public GameObject nextInningsPanel;
        public TMP_Text nextInningsMessageText;
        public Button startNextInningsButton;
        public Button stayButton;
        public Button exportSummaryButton;
        public Button btnRedo;

        [Header("Totals Bar")]
        public TMP_Text teamScoreText;
        public TMP_Text oversText;
        public TMP_Text extrasText;

        [Header("Ball-by-ball + Over Summary + Chase Info")]
        public Transform ballByBallContent;
        public GameObject ballChipPrefab;
        /// <summary>
        /// Upper bound stored for the number of ball chips; this class only holds the value.
        /// </summary>
        public int ballByBallMaxItems = 24;
        public TMP_Text overSummaryText;
        public TMP_Text chaseInfoText;
        public TMP_Text thisOverText;
        public TMP_Text partnershipText;
        public TMP_Text fallOfWicketsText;

        [Header("Replay Highlights")]
        public Transform replayHighlightsContent;
        public ReplayHighlightListItemUI replayHighlightItemPrefab;
        public TMP_Text replayHighlightsEmptyText;
        /// <summary>
        /// Upper bound stored for the number of highlight list items; this class only holds the
        /// value.
        /// </summary>
        public int replayHighlightsMaxItems = 10;
        /// <summary>
        /// The view only stores this reference. The controller's CanReplay reports whether its
        /// current mode can play anything.
        /// </summary>
        public ScoringHighlightReplayOverlayController replayOverlayController;

        [Header("Match Complete Confirm Modal")]
        public JalriTor.UI.Modals.ConfirmMatchCompleteModal confirmMatchCompleteModal;

        [Header("Result Banner")]
        public TMP_Text resultBannerText;
        public void SetStatus(string msg)
        {
            // Assigning to an unassigned text is skipped. A null message becomes an empty string.
            if (statusText) statusText.text = msg ?? "";
        }

        /// <summary>
        /// Toggles the run, wide, no-ball and wicket buttons. btnUndo, btnB, btnLb, btnRedo and the
        /// other buttons keep their current state. All nine buttons must be assigned.
        /// </summary>
        public void SetScoringButtonsEnabled(bool enabled)
        {
            btn0.interactable = enabled;
            btn1.interactable = enabled;
            btn2.interactable = enabled;
            btn3.interactable = enabled;
            btn4.interactable = enabled;
            btn6.interactable = enabled;
            btnWd.interactable = enabled;
            btnNb.interactable = enabled;
            btnWkt.interactable = enabled;
        }
    }
}
