// Stand-in for Unity's UnityEngine.Resources: FindObjectsOfTypeAll walks the engine's registry
// of live objects (assets, prefabs and inactive objects included), as Unity's does. There is no
// Resources folder in the stand-in, so no Load.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.AllLive())
            {
                if (o is T t) { found.Add(t); }
            }
            return found.ToArray();
        }
    }
}
