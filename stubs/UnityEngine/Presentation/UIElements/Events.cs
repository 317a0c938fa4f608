// Stand-in for Unity's UI Toolkit events (UnityEngine.UIElements): EventBase and its pooled
// generic form, the callback handler that elements derive from, and the events the mod and
// KydlCore use (ChangeEvent<T>, PointerDownEvent, ClickEvent). SendEvent
// dispatches as UI Toolkit does: trickle-down callbacks from the root to the target's parent,
// the target's callbacks, then bubble-up callbacks from the parent to the root; pointer and
// click events do not reach a disabled element.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public abstract class EventBase : IDisposable
    {
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }

        // Pointer-like events are not delivered to disabled elements.
        internal virtual bool NeedsEnabledTarget => false;

        protected virtual void Init()
        {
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
        public T newValue { get; protected set; }

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
            newValue = default(T);
        }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.newValue = newValue;
            return e;
        }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        internal override bool NeedsEnabledTarget => true;

        protected override void Init()
        {
            base.Init();
            bubbles = true;
            tricklesDown = true;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public abstract class CallbackEventHandler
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

        /// <summary>The handler events bubble to from this one (a VisualElement's parent).</summary>
        internal virtual CallbackEventHandler ParentHandler => null;

        internal virtual bool AcceptsPointer => true;

        public virtual void SendEvent(EventBase e)
        {
            if (e == null) { throw new ArgumentNullException(nameof(e)); }
            if (e.NeedsEnabledTarget && !AcceptsPointer) { return; }
            var path = new List<CallbackEventHandler>();
            for (CallbackEventHandler p = ParentHandler; p != null; p = p.ParentHandler) { path.Add(p); }

            if (e.tricklesDown)
            {
                for (int i = path.Count - 1; i >= 0; i--) { path[i].Invoke(e, TrickleDown.TrickleDown); }
            }
            Invoke(e, null);
            if (e.bubbles)
            {
                for (int i = 0; i < path.Count; i++) { path[i].Invoke(e, TrickleDown.NoTrickleDown); }
            }
        }

        // Runs this handler's callbacks for the event's type in one phase (null: both, at the target).
        void Invoke(EventBase e, TrickleDown? phase)
        {
            Type t = e.GetType();
            foreach (Entry entry in _callbacks.ToArray())
            {
                if (entry.EventType != t || (phase.HasValue && entry.Phase != phase.Value)) { continue; }
                entry.Invoke(e);
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
    }

    public interface INotifyValueChanged<T>
    {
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
    }
}
