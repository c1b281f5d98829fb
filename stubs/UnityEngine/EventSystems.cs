// Stand-in for UnityEngine.EventSystems (the engine and its input module are not available here):
// EventSystem.current with the selection (ExecuteEvents tells the objects they were selected or deselected),
// the event data types and the handler interfaces, through which the host delivers clicks and submits.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped in this stub, so the event data keeps no link back
        /// to the system that made it, unlike Unity.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public int clickCount { get; set; } = 1;
        public Vector2 position { get; set; }
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();
        private GameObject m_selected;
        private bool m_selecting;

        public static EventSystem current
        {
            get => s_systems.Count > 0 ? s_systems[0] : null;
            set { if (value == null) return; s_systems.Remove(value); s_systems.Insert(0, value); }
        }

        public GameObject currentSelectedGameObject => m_selected ? m_selected : null;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_selecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            if (selected == m_selected) return;
            m_selecting = true;
            try
            {
                ExecuteEvents.Execute(m_selected, pointer, ExecuteEvents.deselectHandler);
                m_selected = selected;
                ExecuteEvents.Execute(m_selected, pointer, ExecuteEvents.selectHandler);
            }
            finally { m_selecting = false; }
        }

        protected virtual void OnEnable() { if (!s_systems.Contains(this)) s_systems.Add(this); }
        protected virtual void OnDisable() => s_systems.Remove(this);
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);

        // Calls the handler on every active and enabled component of target that implements T.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            bool any = false;
            foreach (var h in target.GetComponents<T>())
            {
                if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                any = true;
                try { functor(h, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }
    }
}
