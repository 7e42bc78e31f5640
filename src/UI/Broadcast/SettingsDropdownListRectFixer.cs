/*
 * Holds the list opened by a TMP_Dropdown on this GameObject at the rect it had when first found.
 * The first LateUpdate that finds the open list stores its RectTransform layout, and every later
 * frame while expanded writes that layout back, undoing position, size, pivot or transform
 * changes. _hasSnapshot is never reset, so later openings are forced to the first layout captured.
 */
using TMPro;
using UnityEngine;

namespace JalriTor.UI.Broadcast
{
    internal sealed class SettingsDropdownListRectFixer : MonoBehaviour
    {
        private TMP_Dropdown _dropdown;
        private RectSnapshot _snapshot;
        private bool _hasSnapshot;

        private void Awake()
        {
            _dropdown = GetComponent<TMP_Dropdown>();
        }

        private void LateUpdate()
        {
            // Does nothing while collapsed or when no TMP_Dropdown is on this object.
            if (_dropdown == null || !_dropdown.IsExpanded)
            {
                return;
            }

            var list = FindRuntimeDropdownList();
            if (list == null)
            {
                return;
            }

            // The first frame only records the layout; restoring starts on the following frame.
            if (!_hasSnapshot)
            {
                _snapshot = RectSnapshot.Capture(list);
                _hasSnapshot = true;
                return;
            }

            _snapshot.ApplyTo(list);
        }

        /// <summary>
        /// Looks among the template's siblings, or this object's children when there is no
        /// template, for a child named exactly "Dropdown List". It searches from the last child so
        /// the newest instance wins, and skips the template itself.
        /// </summary>
        private RectTransform FindRuntimeDropdownList()
        {
            if (_dropdown == null)
            {
                return null;
            }

            var template = _dropdown.template;
            var parent = template != null ? template.parent : _dropdown.transform;
            if (parent == null)
            {
                return null;
            }

            for (var index = parent.childCount - 1; index >= 0; index--)
            {
                var child = parent.GetChild(index);
                if (child == null || child == template)
                {
                    continue;
                }

                if (!string.Equals(child.name, "Dropdown List"))
                {
                    continue;
                }

                return child as RectTransform;
            }

            return null;
        }

        /// <summary>
        /// Copy of every layout value of a RectTransform; being a struct, it is stored by value and
        /// not tied to the list object.
        /// </summary>
        private struct RectSnapshot
        {
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 AnchoredPosition;
            public Vector2 SizeDelta;
            public Vector2 Pivot;
            public Vector3 LocalScale;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;

            public static RectSnapshot Capture(RectTransform rect)
            {
                return new RectSnapshot
                {
                    AnchorMin = rect.anchorMin,
                    AnchorMax = rect.anchorMax,
                    AnchoredPosition = rect.anchoredPosition,
                    SizeDelta = rect.sizeDelta,
                    Pivot = rect.pivot,
                    LocalScale = rect.localScale,
                    LocalPosition = rect.localPosition,
                    LocalRotation = rect.localRotation
                };
            }

            /// <summary>
            /// All values were captured together, so setting localPosition last agrees with the
            /// anchoredPosition written before it.
            /// </summary>
            public void ApplyTo(RectTransform rect)
            {
                rect.anchorMin = AnchorMin;
                rect.anchorMax = AnchorMax;
                rect.anchoredPosition = AnchoredPosition;
                rect.sizeDelta = SizeDelta;
                rect.pivot = Pivot;
                rect.localScale = LocalScale;
                rect.localPosition = LocalPosition;
                rect.localRotation = LocalRotation;
            }
        }
    }
}
