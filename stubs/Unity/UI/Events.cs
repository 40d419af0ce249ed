// Stand-in for UnityEngine.Events (UnityEvent, UnityAction): listeners wired while a scene or prefab is built are
// the persistent ones that Instantiate copies; those added at run time are not copied.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private readonly List<Delegate> persistent = new List<Delegate>();
        private readonly List<Delegate> runtime = new List<Delegate>();

        /// <summary>
        /// In Unity, AddListener always adds a runtime listener that Instantiate leaves out; here
        /// one added while FrameLoop.IsBuilding is kept as persistent instead.
        /// </summary>
        protected void AddDelegate(Delegate call) { (FrameLoop.IsBuilding ? persistent : runtime).Add(call); }

        public void RemoveAllListeners() { runtime.Clear(); }

        protected IEnumerable<Delegate> Calls() { return persistent.Concat(runtime).ToList(); }

        internal UnityEventBase CopyPersistent(Dictionary<Object, Object> map)
        {
            var copy = (UnityEventBase)Activator.CreateInstance(GetType(), true);
            copy.persistent.AddRange(persistent.Select(d => Cloner.Rebind(d, map)));
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddDelegate(call); }

        public void Invoke()
        {
            foreach (UnityAction call in Calls()) call();
        }
    }

    [Serializable]
    public abstract class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddDelegate(call); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in Calls()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}
