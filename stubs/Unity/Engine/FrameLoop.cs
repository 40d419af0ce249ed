// Part of the Unity stand-in: the engine's player loop, which Unity itself runs. The start and the tests step it
// one frame at a time: fixed updates, Start, Update, coroutines, LateUpdate, end of frame, deferred destroys and
// scene loads. It also keeps the live objects and sends their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class FrameLoop
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> pendingDestroys = new List<Object>();
        private static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();
        private static int building;
        internal static bool BuildingAssets;
        internal static readonly Stopwatch RealTime = Stopwatch.StartNew();
        internal static event Action EndOfFrame;

        /// <summary>Steps one frame of the given length in seconds.</summary>
        public static void Step(float deltaTime)
        {
            // The frame length is added in full with no upper limit, so one long step runs every
            // fixed update it spans; Unity first clamps a frame's time advance by
            // Time.maximumDeltaTime.
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            Time.time += deltaTime;
            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1e-6f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                // During these calls Time.time still holds the frame's time, whereas in Unity
                // Time.time returns Time.fixedTime when read inside FixedUpdate.
                SendToAll("FixedUpdate");
            }
            Time.deltaTime = deltaTime;
            SendToAll("Update");
            ResumeCoroutines(false);
            SendToAll("LateUpdate");
            ResumeCoroutines(true);
            foreach (var obj in pendingDestroys.ToList()) DestroyNow(obj);
            pendingDestroys.Clear();
            var endOfFrame = EndOfFrame;
            EndOfFrame = null;
            if (endOfFrame != null) endOfFrame();
        }

        /// <summary>Sends a message such as OnTriggerEnter2D or OnApplicationPause to every active behaviour of the object, as the engine would.</summary>
        public static void SendMessage(GameObject target, string message, params object[] args)
        {
            // Disabled behaviours get nothing here, unlike Unity, which also sends trigger and
            // collision messages to disabled behaviours so that they can enable themselves in
            // response.
            foreach (var mb in target.GetComponents<MonoBehaviour>())
                if (mb.enabledCalled) Send(mb, message, args);
        }

        /// <summary>Destroys every object, stops every coroutine and sets the clocks back to zero.</summary>
        public static void Reset()
        {
            foreach (var go in objects.Where(o => o.transform.parent == null).ToList()) DestroyNow(go);
            objects.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            EndOfFrame = null;
            Time.time = Time.fixedTime = Time.unscaledTime = Time.deltaTime = 0;
            Time.frameCount = 0;
        }

        /// <summary>
        /// Runs a builder of a scene or an asset: objects it creates wake only when it has returned; assets never do. The
        /// behaviours of the scene's objects get Start no earlier than the given frame.
        /// </summary>
        internal static void Build(Action builder, bool assets, int firstStartFrame = 0)
        {
            var existing = new HashSet<GameObject>(objects);
            var wasBuildingAssets = BuildingAssets;
            building++;
            BuildingAssets = assets;
            try
            {
                builder();
            }
            finally
            {
                building--;
                BuildingAssets = wasBuildingAssets;
            }
            if (building > 0) return;
            foreach (var go in SceneObjects().Where(o => o.transform.parent == null)) Activate(go);
            foreach (var mb in SceneObjects().Where(o => !existing.Contains(o)).SelectMany(o => o.components.OfType<MonoBehaviour>())) mb.firstStartFrame = firstStartFrame;
        }

        internal static bool IsBuilding { get { return building > 0; } }

        internal static void Register(GameObject go)
        {
            if (!go.isAsset) objects.Add(go);
        }

        internal static List<GameObject> SceneObjects() { return objects.Where(o => !o.destroyed).ToList(); }

        internal static void UnloadScene()
        {
            foreach (var go in SceneObjects().Where(o => o.transform.parent == null && !o.dontDestroyOnLoad)) DestroyNow(go);
        }

        /// <summary>Brings each behaviour under the object in line with its activity: Awake, OnEnable, OnDisable.</summary>
        internal static void Activate(GameObject go)
        {
            if (building > 0 || go.isAsset || go.destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (var mb in go.components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.destroyed) continue;
                if (active && !mb.awoken && go.activeInHierarchy)
                {
                    mb.awoken = true;
                    Send(mb, "Awake");
                }
                bool enable = go.activeInHierarchy && mb.enabled && !mb.destroyed;
                if (enable && !mb.enabledCalled)
                {
                    mb.enabledCalled = true;
                    Send(mb, "OnEnable");
                }
                else if (!enable && mb.enabledCalled)
                {
                    mb.enabledCalled = false;
                    Send(mb, "OnDisable");
                }
                if (!go.activeInHierarchy) StopCoroutines(mb, null);
            }
            foreach (var child in go.transform.children.ToList()) Activate(child.gameObject);
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (obj.destroyPending) return;
            obj.destroyPending = true;
            pendingDestroys.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            var go = obj as GameObject;
            if (go != null)
            {
                // As in Unity, the whole hierarchy is still there while its behaviours get OnDisable, then OnDestroy.
                var hierarchy = go.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
                foreach (var mb in hierarchy.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList())
                {
                    StopCoroutines(mb, null);
                    if (!mb.enabledCalled) continue;
                    mb.enabledCalled = false;
                    Send(mb, "OnDisable");
                }
                foreach (var o in hierarchy)
                {
                    foreach (var c in o.components.ToList()) DestroyComponent(c);
                    o.destroyed = true;
                    objects.Remove(o);
                }
                go.transform.SetParentInternal(null);
            }
            else if (!(obj is Transform) && obj is Component)
            {
                DestroyComponent((Component)obj);
                ((Component)obj).gameObject.components.Remove((Component)obj);
            }
            else
            {
                // A Transform passed here only gets marked destroyed and stays as the object's
                // first component, unlike Unity, which refuses to destroy a Transform, logs an
                // error and leaves it alive.
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            var mb = c as MonoBehaviour;
            if (mb != null)
            {
                StopCoroutines(mb, null);
                if (mb.enabledCalled)
                {
                    mb.enabledCalled = false;
                    Send(mb, "OnDisable");
                }
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            c.destroyed = true;
        }

        private static IEnumerable<MonoBehaviour> LiveBehaviours()
        {
            return SceneObjects().SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(mb => !mb.destroyed).ToList();
        }

        private static void RunStarts()
        {
            foreach (var mb in LiveBehaviours())
            {
                if (!mb.enabledCalled || mb.started || mb.destroyed || Time.frameCount < mb.firstStartFrame) continue;
                mb.started = true;
                // As Unity does, each behaviour hears OnApplicationPause(false) once it has woken, before its Start.
                Send(mb, "OnApplicationPause", false);
                var routine = Send(mb, "Start") as IEnumerator;
                if (routine != null) mb.StartCoroutine(routine);
            }
        }

        private static void SendToAll(string message)
        {
            foreach (var mb in LiveBehaviours())
                if (mb.started && mb.enabledCalled && !mb.destroyed) Send(mb, message);
        }

        private static object Send(MonoBehaviour mb, string message, params object[] args)
        {
            var method = FindMessage(mb.GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(mb, method.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            MethodInfo method;
            string key = type.FullName + ":" + message;
            if (messages.TryGetValue(key, out method)) return method;
            for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length <= 1);
            return messages[key] = method;
        }

        internal static void Run(Coroutine coroutine)
        {
            Advance(coroutine);
            if (!coroutine.done) coroutines.Add(coroutine);
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in coroutines.Where(c => c.owner == (object)owner && (routine == null || c.routine == routine))) c.Stop();
        }

        private static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToList())
            {
                if (c.done || c.owner.destroyed) continue;
                if ((c.waitingOn is WaitForEndOfFrame) == endOfFrame && IsReady(c)) Advance(c);
            }
            coroutines.RemoveAll(c => c.done || c.owner.destroyed);
        }

        private static bool IsReady(Coroutine c)
        {
            var wait = c.waitingOn;
            if (wait is WaitForSeconds) return Time.time >= c.yieldTime + ((WaitForSeconds)wait).seconds;
            if (wait is CustomYieldInstruction) return !((CustomYieldInstruction)wait).keepWaiting;
            if (wait is Coroutine) return ((Coroutine)wait).done;
            if (wait is AsyncOperation) return ((AsyncOperation)wait).isDone;
            if (wait is WaitForEndOfFrame) return true;
            return Time.frameCount > c.yieldFrame;
        }

        private static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                var top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator && !(current is CustomYieldInstruction))
                {
                    c.stack.Push((IEnumerator)current);
                    continue;
                }
                c.waitingOn = current;
                c.yieldFrame = Time.frameCount;
                c.yieldTime = Time.time;
                if ((current is CustomYieldInstruction || current is Coroutine) && IsReady(c)) continue;
                return;
            }
        }
    }
}
