// Engine stand-in for UnityEngine.EventSystems: UIBehaviour, EventSystem, event data and handler interfaces.
// No input module: the start calls the handlers and events directly.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// Unlike Unity's BaseEventData, this stub does not keep the event system passed in.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public InputButton button { get; set; }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    // The enabled event system that came alive first is current; it keeps the selected object and
    // tells the old and new selection's components about the change.
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        private GameObject m_CurrentSelected;

        public static EventSystem current => s_Systems.Count > 0 ? s_Systems[0] : null;

        public GameObject currentSelectedGameObject => m_CurrentSelected;

        private void OnEnable() { s_Systems.Add(this); }

        private void OnDisable() { s_Systems.Remove(this); }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_CurrentSelected == selected)
                return;
            var data = new BaseEventData(this);
            GameObject old = m_CurrentSelected;
            m_CurrentSelected = selected;
            // Unlike Unity, this stub also calls handlers on disabled components, and it does not
            // refuse a new selection made from inside an OnSelect or OnDeselect handler.
            if (old != null)
                foreach (IDeselectHandler h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
            if (selected != null)
                foreach (ISelectHandler h in selected.GetComponents<ISelectHandler>()) h.OnSelect(data);
        }
    }
}
