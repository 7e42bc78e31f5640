/*
 * Builds a table on screen from a header-row prefab and a data-row prefab, creating one
 * TableRowView per row and then giving every column a computed width. BuildHeader and SetRows each
 * destroy what they built before, create new rows and end by recomputing widths for the header and
 * all tracked rows. LateUpdate watches this object's RectTransform width and reapplies widths when
 * it moves more than half a unit from the width last applied, so resizing the panel resizes the
 * columns. Widths are split by weight, clamped by optional per-column minimum and maximum, and
 * written into each cell's LayoutElement.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.UI.Tables
{
    public class ScorecardTableBuilder : MonoBehaviour
    {
        [Header("Prefabs")]
        public TableRowView headerRowPrefab;
        public TableRowView rowPrefab;

        [Header("Parents")]
        public Transform headerParent;
        public Transform contentParent;

        [Header("Responsive Width")]
        [Tooltip("If set (same length as columns), widths are calculated as a proportion of available width.")]
        public float[] columnWeights;

        [Tooltip("Optional fixed minimum widths per column (same length as columns). Use 0 for none.")]
        public float[] minColumnWidths;

        [Tooltip("Optional fixed maximum widths per column (same length as columns). Use 0 for none.")]
        public float[] maxColumnWidths;

        [Tooltip("Padding to subtract from available width (accounts for scrollbars/margins).")]
        public float widthPadding = 24f;

        private readonly List<TableRowView> _rows = new List<TableRowView>();
        private TableRowView _headerInstance;
        private RectTransform _rt;

        /// <summary>
        /// Starts at -1, which no clamped width can be within 0.5 of, so the first check always
        /// reapplies.
        /// </summary>
        private float _lastAppliedWidth = -1f;

        private void Awake()
        {
            // Without a RectTransform, _rt stays null and both LateUpdate and ApplyWidthsToAllRows
            // do nothing.
            _rt = GetComponent<RectTransform>();
        }

        private void LateUpdate()
        {
            if (_rt == null)
            {
                return;
            }

            // Resize tracking only runs once a header exists, so rows built without a header are
            // sized only by the SetRows call.
            if (_headerInstance == null)
            {
                return;
            }

            float width = Mathf.Max(0f, _rt.rect.width);
            // The 0.5 tolerance skips sub-pixel jitter, for example 800.2 against a last width of
            // 800 does nothing, while 801 reapplies.
            if (Mathf.Abs(width - _lastAppliedWidth) > 0.5f)
            {
                ApplyWidthsToAllRows();
            }
        }

        public void BuildHeader(params string[] titles)
        {
            ClearHeader();

            _headerInstance = Instantiate(headerRowPrefab, headerParent);
            _headerInstance.SetRow(titles);
            _headerInstance.SetHighlight(false);

            ApplyWidthsToAllRows();
        }

        public void SetRows(List<RowData> rows)
        {
            ClearRows();

            if (rows == null)
            {
                return;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                TableRowView row = Instantiate(rowPrefab, contentParent);
                row.SetRow(rows[i].values);
                row.SetHighlight(rows[i].highlight);
                _rows.Add(row);
            }

            ApplyWidthsToAllRows();
        }

        public void ClearAll()
        {
            ClearHeader();
            ClearRows();
        }

        private void ApplyWidthsToAllRows()
        {
            if (_rt == null)
            {
                return;
            }

            float available = Mathf.Max(0f, _rt.rect.width - widthPadding);
            // Stores the raw width, not the padded one, because that is what LateUpdate compares
            // against; it is stored before the weights check, so with no weights LateUpdate stops
            // retrying until the width changes again.
            _lastAppliedWidth = _rt.rect.width;

            // If weights are not configured, bail out cleanly.
            if (columnWeights == null || columnWeights.Length == 0)
            {
                return;
            }

            float[] widths = ComputeWidths(available);

            if (_headerInstance != null)
            {
                ApplyColumnWidths(_headerInstance, widths);
            }

            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i] == null)
                {
                    continue;
                }
                ApplyColumnWidths(_rows[i], widths);
            }
        }

        private float[] ComputeWidths(float available)
        {
            int count = columnWeights.Length;
            float[] widths = new float[count];

            float totalWeight = 0f;
            for (int i = 0; i < count; i++)
            {
                // Zero or negative weights are floored to 0.0001, so such a column still gets a
                // tiny share and totalWeight can never be zero.
                totalWeight += Mathf.Max(0.0001f, columnWeights[i]);
            }

            for (int i = 0; i < count; i++)
            {
                // Example: available 300 with weights {2, 1} gives 200 and 100; a minimum of 120
                // on the second column raises it to 120, so clamped widths can add up to more or
                // less than the available width.
                float w = available * (Mathf.Max(0.0001f, columnWeights[i]) / totalWeight);

                // The min and max arrays may be shorter than the weights; a missing entry or 0
                // means no limit, and the max is applied after the min, so the max wins if they
                // conflict.
                if (minColumnWidths != null && i < minColumnWidths.Length && minColumnWidths[i] > 0f)
                {
                    w = Mathf.Max(w, minColumnWidths[i]);
                }

                if (maxColumnWidths != null && i < maxColumnWidths.Length && maxColumnWidths[i] > 0f)
                {
                    w = Mathf.Min(w, maxColumnWidths[i]);
                }

                widths[i] = w;
            }

            return widths;
        }

        private void ApplyColumnWidths(TableRowView row, float[] widths)
        {
            if (row == null || row.cells == null || widths == null)
            {
                return;
            }

            // Extra cells beyond the weights keep their layout untouched, and extra widths beyond
            // the cells are ignored.
            int count = Mathf.Min(row.cells.Length, widths.Length);
            for (int i = 0; i < count; i++)
            {
                TMP_Text cell = row.cells[i];
                if (cell == null)
                {
                    continue;
                }

                LayoutElement le = cell.GetComponent<LayoutElement>();
                if (le == null)
                {
                    // Cells without a LayoutElement get one added, so the first pass changes the
                    // cell objects themselves.
                    le = cell.gameObject.AddComponent<LayoutElement>();
                }

                // Equal preferred and minimum width with zero flexible width keep the layout group
                // from stretching or shrinking the column.
                le.preferredWidth = widths[i];
                le.minWidth = widths[i];
                le.flexibleWidth = 0f;
            }
        }

        private void ClearHeader()
        {
            if (_headerInstance != null)
            {
                Destroy(_headerInstance.gameObject);
                // Destroy only takes effect at the end of the frame, so the reference is cleared
                // now to stop LateUpdate and later width passes from using it.
                _headerInstance = null;
            }
        }

        private void ClearRows()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i] != null)
                {
                    Destroy(_rows[i].gameObject);
                }
            }
            _rows.Clear();

            // Every child of contentParent is destroyed too, including objects not created here,
            // so anything else placed under that parent is lost on each rebuild.
            if (contentParent != null)
            {
                for (int i = contentParent.childCount - 1; i >= 0; i--)
                {
                    Destroy(contentParent.GetChild(i).gameObject);
                }
            }
        }

        /// <summary>
        /// One data row: values fill the cells in order, and highlight selects the highlighted
        /// background and font style.
        /// </summary>
        [System.Serializable]
        public struct RowData
        {
            public string[] values;
            public bool highlight;

            public RowData(string[] values, bool highlight)
            {
                this.values = values;
                this.highlight = highlight;
            }
        }
    }
}
