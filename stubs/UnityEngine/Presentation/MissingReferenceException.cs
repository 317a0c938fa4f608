// Stand-in for Unity's UnityEngine.MissingReferenceException: thrown when a destroyed Unity
// object is used through a reference that still points at it.
using System;

namespace UnityEngine
{
    public class MissingReferenceException : SystemException
    {
        public MissingReferenceException() : base("The object of type has been destroyed but you are still trying to access it.") { }
        public MissingReferenceException(string message) : base(message) { }
        public MissingReferenceException(string message, Exception innerException) : base(message, innerException) { }
    }
}
