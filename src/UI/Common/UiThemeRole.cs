/*
 * Marks a GameObject with one serialized theme color role, readable through Role; at most one per
 * GameObject.
 */
using UnityEngine;

namespace JalriTor.UI.Common
{
    [DisallowMultipleComponent]
    public sealed class UiThemeRole : MonoBehaviour
    {
        [SerializeField] private UiThemeColorRole role;

        public UiThemeColorRole Role => role;
    }
}
