// Stand-in for Unity's script message dispatch: finds Awake/Start/Update/... by name on a
// MonoBehaviour's concrete type (any access, base classes included) once per type, and calls them
// through cached delegates (a Harmony patch on the method still fires: the delegate calls the method).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class MessageTable
    {
        static readonly Dictionary<Type, MessageTable> s_tables = new Dictionary<Type, MessageTable>();
        static readonly Dictionary<Type, Dictionary<string, Action<MonoBehaviour>>> s_byName = new Dictionary<Type, Dictionary<string, Action<MonoBehaviour>>>();
        static readonly MethodInfo s_wrapAction = typeof(MessageTable).GetMethod(nameof(WrapAction), BindingFlags.NonPublic | BindingFlags.Static);
        static readonly MethodInfo s_wrapFunc = typeof(MessageTable).GetMethod(nameof(WrapFunc), BindingFlags.NonPublic | BindingFlags.Static);

        public Action<MonoBehaviour> Awake;
        public Action<MonoBehaviour> OnEnable;
        public Action<MonoBehaviour> Start;
        public Func<MonoBehaviour, IEnumerator> StartRoutine;
        public Action<MonoBehaviour> FixedUpdate;
        public Action<MonoBehaviour> Update;
        public Action<MonoBehaviour> LateUpdate;
        public Action<MonoBehaviour> OnDisable;
        public Action<MonoBehaviour> OnDestroy;
        public Action<MonoBehaviour> OnApplicationQuit;

        public bool HasStart { get { return Start != null || StartRoutine != null; } }

        public static MessageTable For(Type type)
        {
            if (!s_tables.TryGetValue(type, out MessageTable t))
            {
                t = new MessageTable();
                t.Awake = Find(type, "Awake");
                t.OnEnable = Find(type, "OnEnable");
                MethodInfo start = FindMethod(type, "Start");
                if (start != null && typeof(IEnumerator).IsAssignableFrom(start.ReturnType))
                {
                    t.StartRoutine = MakeFunc(start);
                }
                else if (start != null)
                {
                    t.Start = MakeAction(start);
                }
                t.FixedUpdate = Find(type, "FixedUpdate");
                t.Update = Find(type, "Update");
                t.LateUpdate = Find(type, "LateUpdate");
                t.OnDisable = Find(type, "OnDisable");
                t.OnDestroy = Find(type, "OnDestroy");
                t.OnApplicationQuit = Find(type, "OnApplicationQuit");
                s_tables[type] = t;
            }
            return t;
        }

        // For InvokeRepeating: any parameterless method by name (null when missing).
        public static Action<MonoBehaviour> ByName(Type type, string methodName)
        {
            if (!s_byName.TryGetValue(type, out Dictionary<string, Action<MonoBehaviour>> map))
            {
                map = new Dictionary<string, Action<MonoBehaviour>>();
                s_byName[type] = map;
            }
            if (!map.TryGetValue(methodName, out Action<MonoBehaviour> a))
            {
                a = Find(type, methodName);
                map[methodName] = a;
            }
            return a;
        }

        public static MethodInfo FindMethod(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name == name && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition && !m.IsAbstract)
                    {
                        return m;
                    }
                }
            }
            return null;
        }

        static Action<MonoBehaviour> Find(Type type, string name)
        {
            MethodInfo m = FindMethod(type, name);
            return m == null ? null : MakeAction(m);
        }

        static Action<MonoBehaviour> MakeAction(MethodInfo m)
        {
            if (m.ReturnType == typeof(void) && !m.DeclaringType.IsValueType)
            {
                try
                {
                    return (Action<MonoBehaviour>)s_wrapAction.MakeGenericMethod(m.DeclaringType).Invoke(null, new object[] { m });
                }
                catch (Exception)
                {
                    // Falls back to reflection below.
                }
            }
            if (typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                // A message written as a coroutine runs as one.
                Func<MonoBehaviour, IEnumerator> f = MakeFunc(m);
                return b =>
                {
                    IEnumerator e = f(b);
                    if (e != null)
                    {
                        b.StartCoroutine(e);
                    }
                };
            }
            return b => InvokeReflected(m, b);
        }

        static Func<MonoBehaviour, IEnumerator> MakeFunc(MethodInfo m)
        {
            if (m.ReturnType == typeof(IEnumerator))
            {
                try
                {
                    return (Func<MonoBehaviour, IEnumerator>)s_wrapFunc.MakeGenericMethod(m.DeclaringType).Invoke(null, new object[] { m });
                }
                catch (Exception)
                {
                    // Falls back to reflection below.
                }
            }
            return b => InvokeReflected(m, b) as IEnumerator;
        }

        static object InvokeReflected(MethodInfo m, MonoBehaviour b)
        {
            try
            {
                return m.Invoke(b, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                return null;
            }
        }

        static Action<MonoBehaviour> WrapAction<T>(MethodInfo m) where T : class
        {
            var d = (Action<T>)m.CreateDelegate(typeof(Action<T>));
            return b => d((T)(object)b);
        }

        static Func<MonoBehaviour, IEnumerator> WrapFunc<T>(MethodInfo m) where T : class
        {
            var d = (Func<T, IEnumerator>)m.CreateDelegate(typeof(Func<T, IEnumerator>));
            return b => d((T)(object)b);
        }
    }
}
