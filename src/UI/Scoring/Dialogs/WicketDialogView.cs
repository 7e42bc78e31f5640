/*
 * Holds the scene references for the wicket dialog: dismissal type, the batter who is out, an
 * optional fielder row, the incoming batter, and confirm and cancel buttons. Show toggles the root
 * object.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace JalriTor.UI.Scoring.Dialogs
{
    public class WicketDialogView : MonoBehaviour
    {
        public GameObject root;

        public TMP_Dropdown wicketTypeDropdown;
        public TMP_Dropdown outBatterDropdown;
        public GameObject fielderRow;
        public TMP_Dropdown fielderDropdown;
        public TMP_Dropdown newBatterDropdown;

        public Button confirmButton;
        public Button cancelButton;

        public void Show(bool show) => root.SetActive(show);
    }
}
