// Stand-in for UnityEngine.EventSystems: UIBehaviour, EventSystem, event data and handler interfaces; no input module raycasts.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }

        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        public static EventSystem current { get { return s_Systems.Count > 0 ? s_Systems[0] : null; } }

        // Nothing is drawn, so no pointer is ever over a UI object.
        public bool IsPointerOverGameObject(int pointerId) { return false; }

        protected override void OnEnable() { base.OnEnable(); s_Systems.Add(this); }
        protected override void OnDisable() { s_Systems.Remove(this); base.OnDisable(); }
    }

    public class PointerEventData
    {
        /// <summary>
        /// These three are always zero here; in Unity they can be set.
        /// </summary>
        public Vector2 position { get; }
        public Vector2 delta { get; }
        public Vector2 pressPosition { get; }
        public bool useDragThreshold { get; set; }
    }

    public interface IPointerDownHandler { }
    public interface IPointerUpHandler { }
    public interface IInitializePotentialDragHandler { }
    public interface IBeginDragHandler { }
    public interface IDragHandler { }
    public interface IEndDragHandler { }
}
