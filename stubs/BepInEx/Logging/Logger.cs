// Stand-in for BepInEx's BepInEx.Logging.Logger: the sources and listeners of the process. A line
// raised by a source in Sources goes to every listener; no listener is added by default (the host
// adds a console one, tests a capturing one).
using System;
using System.Collections;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ICollection<ILogListener> Listeners { get; } = new ListenerCollection();
        public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        // Every listener sees the line; one that throws does not stop the others.
        private static void Dispatch(object sender, LogEventArgs e)
        {
            ILogListener[] listeners = ((ListenerCollection)Listeners).Snapshot();
            foreach (var l in listeners)
            {
                try { l.LogEvent(sender, e); }
                catch { /* a broken listener must not break the caller's line */ }
            }
        }

        // Listeners are added and read from any thread, so the list is locked and copied.
        private sealed class ListenerCollection : ICollection<ILogListener>
        {
            private readonly List<ILogListener> _items = new List<ILogListener>();
            public int Count { get { lock (_items) return _items.Count; } }
            public bool IsReadOnly => false;
            public void Add(ILogListener item) { lock (_items) _items.Add(item); }
            public bool Remove(ILogListener item) { lock (_items) return _items.Remove(item); }
            public void Clear() { lock (_items) _items.Clear(); }
            public bool Contains(ILogListener item) { lock (_items) return _items.Contains(item); }
            public void CopyTo(ILogListener[] array, int i) { lock (_items) _items.CopyTo(array, i); }
            public ILogListener[] Snapshot() { lock (_items) return _items.ToArray(); }
            public IEnumerator<ILogListener> GetEnumerator() => ((IEnumerable<ILogListener>)Snapshot()).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        // Adding a source subscribes the dispatcher to its lines; removing it unsubscribes.
        private sealed class SourceCollection : ICollection<ILogSource>
        {
            private readonly List<ILogSource> _items = new List<ILogSource>();
            public int Count { get { lock (_items) return _items.Count; } }
            public bool IsReadOnly => false;

            public void Add(ILogSource item)
            {
                lock (_items)
                {
                    if (item == null || _items.Contains(item)) return;
                    _items.Add(item);
                }
                item.LogEvent += Dispatch;
            }

            public bool Remove(ILogSource item)
            {
                bool removed;
                lock (_items) removed = _items.Remove(item);
                if (removed) item.LogEvent -= Dispatch;
                return removed;
            }

            public void Clear()
            {
                foreach (var s in Snapshot()) Remove(s);
            }

            public bool Contains(ILogSource item) { lock (_items) return _items.Contains(item); }
            public void CopyTo(ILogSource[] array, int i) { lock (_items) _items.CopyTo(array, i); }
            private ILogSource[] Snapshot() { lock (_items) return _items.ToArray(); }
            public IEnumerator<ILogSource> GetEnumerator() => ((IEnumerable<ILogSource>)Snapshot()).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
