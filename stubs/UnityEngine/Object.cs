// Stand-in for UnityEngine.Object (the engine's base of scene objects and assets) and HideInInspector.
using System;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        // Like the engine, the object leaves at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Engine.Destroy(obj);
            }
        }

        public static Object Instantiate(Object original)
        {
            // A null original throws NullReferenceException in this stub, where Unity throws
            // ArgumentException.
            Object copy = original.Clone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal virtual Object Clone()
        {
            // This base copy is shallow: referenced objects are shared with the original, not
            // duplicated.
            return (Object)MemberwiseClone();
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b))
            {
                return IsNull(a) && IsNull(b);
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }
}
