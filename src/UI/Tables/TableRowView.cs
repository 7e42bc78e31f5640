/*
 * Shows one table row as an array of TextMeshPro cells with an optional background image. SetRow
 * writes the texts and resets the row to its normal look, and SetHighlight then switches
 * background color and font style, so the highlight has to be applied after SetRow.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.UI.Tables
{
    public class TableRowView : MonoBehaviour
    {
        public TMP_Text[] cells;

        [Header("Optional Highlight")]
        public Image background;
        public Color normalBg = new Color(0, 0, 0, 0);
        public Color highlightBg = new Color(1f, 1f, 0f, 0.18f); // soft yellow
        public FontStyles normalStyle;
        public FontStyles highlightStyle = FontStyles.Bold;

        public void SetRow(params string[] values)
        {
            if (cells == null)
            {
                return;
            }

            for (int i = 0; i < cells.Length; i++)
            {
                if (cells[i] == null)
                {
                    continue;
                }

                // Fewer values than cells leaves the remaining cells blank, a null value becomes
                // an empty string, and extra values are ignored.
                cells[i].text = (values != null && i < values.Length) ? (values[i] ?? "") : "";
                cells[i].fontStyle = normalStyle;
            }

            if (background != null)
            {
                background.color = normalBg;
            }
        }

        public void SetHighlight(bool highlighted)
        {
            if (background != null)
            {
                background.color = highlighted ? highlightBg : normalBg;
            }

            if (cells != null)
            {
                for (int i = 0; i < cells.Length; i++)
                {
                    if (cells[i] == null)
                    {
                        continue;
                    }
                    // Assigns the whole style rather than adding to it, so the normal style is
                    // replaced, not combined.
                    cells[i].fontStyle = highlighted ? highlightStyle : normalStyle;
                }
            }
        }
    }
}
