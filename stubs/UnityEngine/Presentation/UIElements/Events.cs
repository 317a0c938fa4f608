// Stand-in for Unity's UI Toolkit events (UnityEngine.UIElements): EventBase and its pooled
// generic form, the callback handler that elements derive from, and the events the mod and
// KydlCore register for (ChangeEvent<T>, pointer and click events, focus events). SendEvent
// dispatches as UI Toolkit does: trickle-down callbacks from the root to the target's parent,
// the target's callbacks, then bubble-up callbacks from the parent to the root; pointer and
// click events do not reach a disabled element.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, DefaultActionAtTarget = 5, BubbleUp = 3, DefaultAction = 4 }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public long timestamp { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }

        public void StopPropagation() { isPropagationStopped = true; }

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void PreventDefault() { isDefaultPrevented = true; }

        // Pointer-like events are not delivered to disabled elements.
        internal virtual bool NeedsEnabledTarget => false;

        protected virtual void Init()
        {
            target = null;
            currentTarget = null;
            propagationPhase = PropagationPhase.None;
            timestamp = (long)(Time.realtimeSinceStartup * 1000f);
            isPropagationStopped = false;
            isImmediatePropagationStopped = false;
            isDefaultPrevented = false;
        }

        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>A fresh event (the stand-in keeps no pool).</summary>
        public static T GetPooled()
        {
            var e = new T();
            e.Init();
            return e;
        }
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            previousValue = default(T);
            newValue = default(T);
        }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        int button { get; }
        int clickCount { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }

        internal override bool NeedsEnabledTarget => true;

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            pointerId = 0;
            button = 0;
            clickCount = 1;
            position = new Vector3(0f, 0f, 0f);
            localPosition = new Vector3(0f, 0f, 0f);
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        protected override void Init()
        {
            base.Init();
            bubbles = false;
        }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        protected override void Init()
        {
            base.Init();
            bubbles = false;
        }
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; internal set; }

        protected override void Init()
        {
            base.Init();
            tricklesDown = true;
            relatedTarget = null;
        }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent>
    {
        protected override void Init() { base.Init(); bubbles = true; }
    }

    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent>
    {
        protected override void Init() { base.Init(); bubbles = true; }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        // One registered callback: the event type, the phase it listens in, the caller's delegate
        // (to unregister it) and a typed invoker.
        sealed class Entry
        {
            public Type EventType;
            public TrickleDown Phase;
            public Delegate Callback;
            public Action<EventBase> Invoke;
        }

        readonly List<Entry> _callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) { throw new ArgumentException("callback parameter is null"); }
            // The same callback for the same event and phase is kept once.
            foreach (Entry e in _callbacks)
            {
                if (e.EventType == typeof(TEventType) && e.Phase == useTrickleDown && e.Callback.Equals(callback)) { return; }
            }
            _callbacks.Add(new Entry { EventType = typeof(TEventType), Phase = useTrickleDown, Callback = callback, Invoke = evt => callback((TEventType)evt) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks.RemoveAll(e => e.EventType == typeof(TEventType) && e.Phase == useTrickleDown && e.Callback.Equals(callback));
        }

        public bool HasTrickleDownHandlers() => _callbacks.Exists(e => e.Phase == TrickleDown.TrickleDown);
        public bool HasBubbleUpHandlers() => _callbacks.Exists(e => e.Phase == TrickleDown.NoTrickleDown);

        /// <summary>The handler events bubble to from this one (a VisualElement's parent).</summary>
        internal virtual CallbackEventHandler ParentHandler => null;

        internal virtual bool AcceptsPointer => true;

        public virtual void SendEvent(EventBase e)
        {
            if (e == null) { throw new ArgumentNullException(nameof(e)); }
            if (e.NeedsEnabledTarget && !AcceptsPointer) { return; }
            e.target = this;
            var path = new List<CallbackEventHandler>();
            for (CallbackEventHandler p = ParentHandler; p != null; p = p.ParentHandler) { path.Add(p); }

            if (e.tricklesDown)
            {
                e.propagationPhase = PropagationPhase.TrickleDown;
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) { path[i].Invoke(e, TrickleDown.TrickleDown); }
            }
            if (!e.isPropagationStopped)
            {
                e.propagationPhase = PropagationPhase.AtTarget;
                Invoke(e, null);
            }
            if (e.bubbles)
            {
                e.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) { path[i].Invoke(e, TrickleDown.NoTrickleDown); }
            }
            e.propagationPhase = PropagationPhase.None;
            e.currentTarget = null;
        }

        // Runs this handler's callbacks for the event's type in one phase (null: both, at the target).
        void Invoke(EventBase e, TrickleDown? phase)
        {
            e.currentTarget = this;
            Type t = e.GetType();
            foreach (Entry entry in _callbacks.ToArray())
            {
                if (e.isImmediatePropagationStopped) { break; }
                if (entry.EventType != t || (phase.HasValue && entry.Phase != phase.Value)) { continue; }
                entry.Invoke(e);
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        static Focusable _focused;

        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }

        internal virtual bool CanFocus => focusable;

        /// <summary>Moves the focus here: the element that had it gets FocusOutEvent, this one FocusInEvent.</summary>
        public virtual void Focus()
        {
            if (!CanFocus || ReferenceEquals(_focused, this)) { return; }
            Focusable was = _focused;
            _focused = this;
            if (was != null)
            {
                using (FocusOutEvent o = FocusOutEvent.GetPooled()) { o.relatedTarget = this; was.SendEvent(o); }
            }
            using (FocusInEvent i = FocusInEvent.GetPooled()) { i.relatedTarget = was; SendEvent(i); }
        }

        public void Blur()
        {
            if (!ReferenceEquals(_focused, this)) { return; }
            _focused = null;
            using (FocusOutEvent o = FocusOutEvent.GetPooled()) { SendEvent(o); }
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler h)
            {
                h.RegisterCallback(callback);
                return true;
            }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler h)
            {
                h.UnregisterCallback(callback);
                return true;
            }
            return false;
        }
    }
}
