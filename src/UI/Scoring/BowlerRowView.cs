/*
 * Writes one bowler's name, overs, runs, wickets and economy into a scorecard row, skipping any
 * text field that is left unassigned.
 */
using UnityEngine;
using TMPro;

namespace JalriTor.UI.Scoring
{
    public class BowlerRowView : MonoBehaviour
    {
        public TMP_Text nameText;
        public TMP_Text oText;
        public TMP_Text rText;
        public TMP_Text wText;
        public TMP_Text econText;

        public void Set(string name, int balls, int runs, int wkts)
        {
            if (nameText) nameText.text = name;
            if (rText) rText.text = runs.ToString();
            if (wText) wText.text = wkts.ToString();

            // Uses cricket overs notation, so 20 balls is 3 overs and 2 balls, shown as 3.2.
            int ov = balls / 6;
            int lb = balls % 6;
            if (oText) oText.text = $"{ov}.{lb}";

            float overs = balls / 6f;
            // Economy uses fractional overs: 25 runs off 20 balls is 25 / 3.333 = 7.5, and zero
            // balls shows 0.0.
            float econ = overs <= 0 ? 0f : (float)runs / overs;
            if (econText) econText.text = econ.ToString("0.0");
        }
    }
}
