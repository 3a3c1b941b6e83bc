// Stand-in for the game's engine (UnityEngine.UIElements): UI events (key, pointer, click, change).
// The host builds them with public constructors and properties and sends them with
// VisualElement.SendEvent. Written from the mod's callers; not the real API.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase
    {
        /// <summary>The element the event was sent to (set by SendEvent).</summary>
        public IEventHandler target { get; set; }
        /// <summary>The element whose callbacks are running.</summary>
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        internal virtual bool Bubbles => true;
        internal virtual bool FollowsPointerCapture => false;
    }

    public abstract class KeyboardEventBase : EventBase
    {
        public KeyCode keyCode { get; set; }
        /// <summary>The typed character, '\0' for none.</summary>
        public char character { get; set; }
    }

    public sealed class KeyDownEvent : KeyboardEventBase { }

    public sealed class KeyUpEvent : KeyboardEventBase { }

    public abstract class PointerEventBase : EventBase
    {
        public int pointerId { get; set; }
        /// <summary>0 = primary (left) button.</summary>
        public int button { get; set; }
        public int clickCount { get; set; }
        /// <summary>Pointer position in panel coordinates.</summary>
        public Vector3 position { get; set; }
    }

    // Down, move and up go to the element that captured their pointer, if any.
    public sealed class PointerDownEvent : PointerEventBase
    {
        internal override bool FollowsPointerCapture => true;
    }

    public sealed class PointerMoveEvent : PointerEventBase
    {
        internal override bool FollowsPointerCapture => true;
    }

    public sealed class PointerUpEvent : PointerEventBase
    {
        internal override bool FollowsPointerCapture => true;
    }

    // Enter and leave are sent to one element and do not bubble.
    public sealed class PointerEnterEvent : PointerEventBase
    {
        internal override bool Bubbles => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase
    {
        internal override bool Bubbles => false;
    }

    /// <summary>A click on an element; Button, Toggle act on it unless disabled.</summary>
    public sealed class ClickEvent : PointerEventBase { }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
    }
}
