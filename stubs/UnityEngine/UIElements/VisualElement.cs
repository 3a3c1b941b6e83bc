// Stand-in for the game's engine (UnityEngine.UIElements): the element tree (VisualElement), panels,
// event dispatch with bubbling and pointer capture, enabled state, and the scheduler that
// EngineLoop.RunFrame drives. Written from the mod's callers; not the real API.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        float scaledPixelsPerPoint { get; }
    }

    /// <summary>Host-facing panel: elements under its visualTree are attached (their panel is set).</summary>
    public sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; }
        public float scaledPixelsPerPoint { get; set; } = 1f;

        public Panel()
        {
            visualTree = new VisualElement { name = "root" };
            visualTree.OwnerPanel = this;
        }
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        /// <summary>Repeats the item every intervalMs milliseconds (unscaled time).</summary>
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public interface IVisualElementScheduler
    {
        /// <summary>Runs the action on the next frame in which the element is attached to a panel.</summary>
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public class VisualElement : IEventHandler
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<(Type Type, Action<EventBase> Callback)> _callbacks = new List<(Type, Action<EventBase>)>();
        private readonly InlineStyle _style = new InlineStyle();
        private ResolvedStyle _resolved;
        private Scheduler _scheduler;

        internal Panel OwnerPanel;

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);

        /// <summary>The panel of the tree's top element, or null while detached.</summary>
        public IPanel panel
        {
            get
            {
                VisualElement e = this;
                while (e.parent != null) e = e.parent;
                return e.OwnerPanel;
            }
        }

        // ---- hierarchy ----

        public int childCount => _children.Count;
        public VisualElement this[int index] => _children[index];
        public IEnumerable<VisualElement> Children() => _children.ToArray();
        public int IndexOf(VisualElement element) => _children.IndexOf(element);

        public void Add(VisualElement child) => Insert(_children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            for (VisualElement e = this; e != null; e = e.parent)
                if (e == child) throw new ArgumentException("Cannot add an element to itself or its descendant.");
            if (child.parent == this && _children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            _children.Insert(index, child);
            child.parent = this;
        }

        public void Remove(VisualElement child)
        {
            if (child == null || child.parent != this)
                throw new ArgumentException("The element is not a child of this element.");
            _children.Remove(child);
            child.parent = null;
        }

        public void RemoveFromHierarchy() => parent?.Remove(this);

        public void Clear()
        {
            foreach (VisualElement child in _children) child.parent = null;
            _children.Clear();
        }

        // ---- enabled state ----

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;

        // ---- events ----

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            _callbacks.Add((typeof(TEventType), e => callback((TEventType)e)));
        }

        /// <summary>
        /// Dispatches the event: to the element holding its pointer's capture (pointer down, move,
        /// up) or else to this one, then up through the parents until StopPropagation. The target's
        /// own reaction (a button click, typing into a field) runs last.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            VisualElement target = this;
            if (e.FollowsPointerCapture && e is PointerEventBase pe
                && s_captures.TryGetValue(pe.pointerId, out VisualElement captor))
            {
                if (captor.panel == null) s_captures.Remove(pe.pointerId);
                else target = captor;
            }
            e.target = target;
            for (VisualElement el = target; el != null; el = e.Bubbles ? el.parent : null)
            {
                e.currentTarget = el;
                el.Invoke(e);
                if (e.isPropagationStopped) break;
            }
            e.currentTarget = target;
            target.ExecuteDefaultAction(e);
        }

        private void Invoke(EventBase e)
        {
            Type type = e.GetType();
            foreach (var (t, callback) in _callbacks.ToArray())
            {
                if (t != type) continue;
                try
                {
                    callback(e);
                }
                catch (Exception ex)
                {
                    // Like the engine: a failing callback is logged and dispatch goes on.
                    Debug.LogError("Event callback failed: " + ex);
                }
            }
        }

        /// <summary>The element's own reaction to an event sent to it.</summary>
        internal virtual void ExecuteDefaultAction(EventBase e) { }

        // ---- pointer capture ----

        private static readonly Dictionary<int, VisualElement> s_captures = new Dictionary<int, VisualElement>();

        public void CapturePointer(int pointerId) => s_captures[pointerId] = this;

        public bool HasPointerCapture(int pointerId) =>
            s_captures.TryGetValue(pointerId, out VisualElement e) && e == this;

        public void ReleasePointer(int pointerId)
        {
            if (HasPointerCapture(pointerId)) s_captures.Remove(pointerId);
        }

        // ---- scheduler (run by EngineLoop.RunFrame) ----

        private static readonly List<ScheduledItem> s_scheduled = new List<ScheduledItem>();

        internal static void RunScheduler(double nowMs)
        {
            foreach (ScheduledItem item in s_scheduled.ToArray())
            {
                // Items of a detached element wait until it is attached again.
                if (item.element.panel == null) continue;
                if (item.LastRunMs.HasValue && nowMs - item.LastRunMs.Value < item.IntervalMs) continue;
                item.LastRunMs = nowMs;
                if (item.IntervalMs <= 0) s_scheduled.Remove(item);
                try
                {
                    item.Action();
                }
                catch (Exception ex)
                {
                    Debug.LogError("Scheduled item failed: " + ex);
                }
            }
        }

        internal static void ResetStatics()
        {
            s_scheduled.Clear();
            s_captures.Clear();
        }

        private sealed class Scheduler : IVisualElementScheduler
        {
            private readonly VisualElement _element;

            public Scheduler(VisualElement element)
            {
                _element = element;
            }

            public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
            {
                if (timerUpdateEvent == null) throw new ArgumentNullException(nameof(timerUpdateEvent));
                var item = new ScheduledItem(_element, timerUpdateEvent);
                s_scheduled.Add(item);
                return item;
            }
        }

        private sealed class ScheduledItem : IVisualElementScheduledItem
        {
            public VisualElement element { get; }
            public readonly Action Action;
            public long IntervalMs;
            public double? LastRunMs;

            public ScheduledItem(VisualElement element, Action action)
            {
                this.element = element;
                Action = action;
            }

            public IVisualElementScheduledItem Every(long intervalMs)
            {
                IntervalMs = intervalMs;
                // An item that already ran once and was dropped comes back as a repeating one.
                if (intervalMs > 0 && !s_scheduled.Contains(this)) s_scheduled.Add(this);
                return this;
            }
        }
    }
}
