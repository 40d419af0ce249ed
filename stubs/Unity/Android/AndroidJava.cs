// Stand-in for UnityEngine.AndroidJavaClass and AndroidJavaObject, the bridge to Java on Android. The desktop
// player has no Java: every call does nothing and returns the default value (null, 0 or false).
using System;

namespace UnityEngine
{
    /// <summary>A Java class; its static fields and methods are never reached.</summary>
    public class AndroidJavaClass : IDisposable
    {
        public AndroidJavaClass(string className)
        {
        }

        public T GetStatic<T>(string fieldName)
        {
            return default(T);
        }

        public void SetStatic<T>(string fieldName, T val)
        {
        }

        public void CallStatic(string methodName, params object[] args)
        {
        }

        public T CallStatic<T>(string methodName, params object[] args)
        {
            return default(T);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A Java object; none exists on the desktop player, since every call above returns null.</summary>
    public class AndroidJavaObject
    {
        private AndroidJavaObject()
        {
        }

        public T Call<T>(string methodName, params object[] args)
        {
            return default(T);
        }
    }
}
