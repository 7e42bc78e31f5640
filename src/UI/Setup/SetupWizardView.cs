/*
 * Holds the inspector references for a five-panel match setup wizard and offers a few
 * null-tolerant helpers that switch the visible step panel, write the step counter and status
 * line, and show, hide, enable or disable the shared cancel button. The class has no step logic of
 * its own: callers choose the step index and call these helpers. Each helper quietly does nothing
 * when its target reference is unassigned.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Setup
{
    public class SetupWizardView : MonoBehaviour
    {
        [Header("Top UI")]
        public TMP_Text headerText;
        public TMP_Text stepIndicatorText;
        public TMP_Text statusText;

        [Header("Step Panels (0..4)")]
        public List<GameObject> stepPanels = new List<GameObject>();

        [Header("Step 1 - Match Type")]
        public TMP_Dropdown matchTypeDropdown;
        public Button step1NextButton;
        public TMP_InputField oversInput;
        public GameObject oversRow;

        [Header("Step 2 - Details")]
        public TMP_InputField venueInput;
        public TMP_InputField dateInput;
        public Button step2BackButton;
        public Button step2NextButton;

        [Header("Step 3 - Teams")]
        public GameObject managedTeamsPanel;
        public GameObject manualTeamsPanel;

        public TMP_Text managedTeamsStatusText;
        public TMP_Text managedTeamsInstructionText;
        public TMP_Dropdown managedTeamADropdown;
        public TMP_Dropdown managedTeamBDropdown;
        public TMP_Text managedTeamAInfoText;
        public TMP_Text managedTeamBInfoText;

        public Transform teamAPlayerCardsRoot;
        public Transform teamBPlayerCardsRoot;
        /// <summary>
        /// The prefab is typed as SimplePlayerCardView, so each spawned card exposes Bind,
        /// SetSelected and SetOnClick directly.
        /// </summary>
        public SimplePlayerCardView playerCardPrefab;

        public TMP_Text teamAPlayerCardsEmptyText;
        public TMP_Text teamBPlayerCardsEmptyText;
        public TMP_Text teamASelectionCountText;
        public TMP_Text teamBSelectionCountText;

        public TMP_InputField teamANameInput;
        public TMP_InputField teamAPlayersInput;
        public TMP_InputField teamBNameInput;
        public TMP_InputField teamBPlayersInput;

        public Button step3BackButton;
        public Button step3NextButton;

        [Header("Step 4 - Toss")]
        public TMP_Dropdown tossWinnerDropdown;
        public TMP_Dropdown tossDecisionDropdown;
        public Button step4BackButton;
        public Button step4NextButton;

        [Header("Step 5 - Confirm")]
        public TMP_Text summaryText;
        public Button step5BackButton;
        public Button createMatchButton;

        [Header("Footer Nav (shared)")]
        public Button footerBackButton;
        public Button footerNextButton;
        public Button footerStartButton;
        public Button footerCancelButton;

        /// <summary>
        /// Activates only the panel whose list position equals index and deactivates every other
        /// one. An index outside the list therefore hides all panels, and null entries are skipped
        /// rather than throwing.
        /// </summary>
        public void ShowStep(int index)
        {
            for (int i = 0; i < stepPanels.Count; i++)
            {
                if (stepPanels[i] != null)
                    stepPanels[i].SetActive(i == index);
            }
        }

        /// <summary>
        /// stepIndex is zero-based but shown one-based: stepIndex 2 with totalSteps 5 displays
        /// "Step 3 / 5".
        /// </summary>
        public void SetStepIndicator(int stepIndex, int totalSteps)
        {
            if (stepIndicatorText != null)
                stepIndicatorText.text = $"Step {stepIndex + 1} / {totalSteps}";
        }

        public void SetStatus(string msg)
        {
            // A null message becomes an empty string, so SetStatus(null) clears the line the same
            // way ClearStatus does.
            if (statusText != null)
                statusText.text = msg ?? "";
        }

        public void ClearStatus()
        {
            SetStatus("");
        }

        /// <summary>
        /// Hiding deactivates the whole button object, while SetCancelInteractable keeps it visible
        /// but unclickable.
        /// </summary>
        public void SetCancelVisible(bool visible)
        {
            if (footerCancelButton != null)
                footerCancelButton.gameObject.SetActive(visible);
        }

        public void SetCancelInteractable(bool interactable)
        {
            if (footerCancelButton != null)
                footerCancelButton.interactable = interactable;
        }
    }
}
