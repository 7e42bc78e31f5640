/*
 * Holds the scene references for the new-bowler dialog: a dropdown and two buttons. Show toggles
 * the whole dialog through its root object.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace JalriTor.UI.Scoring.Dialogs
{
    public class BowlerDialogView : MonoBehaviour
    {
        public GameObject root;
        public TMP_Dropdown newBowlerDropdown;
        public Button confirmButton;
        public Button cancelButton;

        public void Show(bool show) => root.SetActive(show);
    }
}
