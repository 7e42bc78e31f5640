// Engine stand-in for UnityEngine.UI layout components: they keep their settings; nothing is laid out.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;

        public float minWidth { get { return m_MinWidth; } set { m_MinWidth = value; } }
        public float preferredWidth { get { return m_PreferredWidth; } set { m_PreferredWidth = value; } }
        public float flexibleWidth { get { return m_FlexibleWidth; } set { m_FlexibleWidth = value; } }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
    }

    /// <summary>
    /// Unlike Unity's, this group has no padding, spacing or alignment settings.
    /// </summary>
    public class HorizontalLayoutGroup : LayoutGroup
    {
    }
}
