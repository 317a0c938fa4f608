// Stand-in for Unity's UnityEngine.MissingReferenceException, which Unity throws when a destroyed
// object is used through a reference that still points at it; the mod only catches it.
using System;

namespace UnityEngine
{
    public class MissingReferenceException : SystemException
    {
    }
}
