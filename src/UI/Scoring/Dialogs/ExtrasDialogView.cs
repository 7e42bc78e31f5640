/*
 * Holds the scene references for the extras dialog: the extras type, run entry by input field or
 * dropdowns, and optional rows each holding a toggle. Each row is a separate object so the whole
 * row can be hidden. The dialog has no logic beyond Show, which toggles the root object.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.UI.Scoring.Dialogs
{
    public class ExtrasDialogView : MonoBehaviour
    {
        public GameObject root;

        public TMP_Dropdown extrasTypeDropdown;

        public TMP_InputField extrasRunsInput;
        public TMP_Dropdown extrasCountDropdown;
        public TMP_Dropdown extrasSingleRunsDropdown;
        public TMP_Dropdown extrasBoundaryRunsDropdown;

        public GameObject includeExtrasToggleRow;
        public Toggle includeExtrasToggle;

        public TMP_InputField batRunsInput;
        public GameObject noBallBatRunsToggleRow;
        public Toggle noBallBatRunsToggle;

        public GameObject dismissalToggleRow;
        public Toggle dismissalToggle;

        public Button confirmButton;
        public Button cancelButton;

        public TMP_Text titleText;

        public void Show(bool show) => root.SetActive(show);
    }
}
