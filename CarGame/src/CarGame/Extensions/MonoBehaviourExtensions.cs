using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CarGame.Extensions
{
    /// <summary>
    /// Unity's Invoke, InvokeRepeating and CancelInvoke taking the method itself instead of its
    /// name. The calls run as coroutines of the behaviour, so, as with Unity's own, they are
    /// stopped when its object is deactivated or destroyed.
    /// </summary>
    public static class MonoBehaviourExtensions
    {
        private class PendingInvoke
        {
            public Action Action;
            public Coroutine Coroutine;
            public bool IsCancelled;
        }

        private static readonly ConditionalWeakTable<MonoBehaviour, List<PendingInvoke>> pendingInvokes =
            new ConditionalWeakTable<MonoBehaviour, List<PendingInvoke>>();

        /// <summary>
        /// Calls the action after the given number of seconds.
        /// </summary>
        public static void Invoke(this MonoBehaviour behaviour, Action action, float time)
        {
            var pendingInvoke = new PendingInvoke { Action = action };
            AddPendingInvoke(behaviour, pendingInvoke, InvokeAfterDelay(behaviour, pendingInvoke, time));
        }

        /// <summary>
        /// Calls the action after the given number of seconds, then every repeatRate seconds.
        /// </summary>
        public static void InvokeRepeating(this MonoBehaviour behaviour, Action action, float time, float repeatRate)
        {
            var pendingInvoke = new PendingInvoke { Action = action };
            AddPendingInvoke(behaviour, pendingInvoke, InvokeRepeatedly(pendingInvoke, time, repeatRate));
        }

        /// <summary>
        /// Cancels the pending calls of the same method on the same object that were started on
        /// this behaviour.
        /// </summary>
        public static void CancelInvoke(this MonoBehaviour behaviour, Action action)
        {
            List<PendingInvoke> invokes;
            if (!pendingInvokes.TryGetValue(behaviour, out invokes))
            {
                return;
            }

            foreach (var pendingInvoke in invokes.FindAll(p => p.Action.Method == action.Method && p.Action.Target == action.Target))
            {
                pendingInvoke.IsCancelled = true;
                behaviour.StopCoroutine(pendingInvoke.Coroutine);
                invokes.Remove(pendingInvoke);
            }
        }

        /// <summary>
        /// Calls the action once the given number of frames has passed (1 is the next frame).
        /// </summary>
        public static void ExecuteNextFrame(this MonoBehaviour behaviour, Action action, int frames)
        {
            behaviour.StartCoroutine(InvokeAfterFrames(action, frames));
        }

        private static void AddPendingInvoke(MonoBehaviour behaviour, PendingInvoke pendingInvoke, IEnumerator routine)
        {
            pendingInvokes.GetOrCreateValue(behaviour).Add(pendingInvoke);
            pendingInvoke.Coroutine = behaviour.StartCoroutine(routine);
        }

        private static IEnumerator InvokeAfterDelay(MonoBehaviour behaviour, PendingInvoke pendingInvoke, float time)
        {
            yield return new WaitForSeconds(time);

            pendingInvokes.GetOrCreateValue(behaviour).Remove(pendingInvoke);
            pendingInvoke.Action();
        }

        private static IEnumerator InvokeRepeatedly(PendingInvoke pendingInvoke, float time, float repeatRate)
        {
            yield return new WaitForSeconds(time);

            // The action may cancel its own repetition.
            while (!pendingInvoke.IsCancelled)
            {
                pendingInvoke.Action();
                yield return new WaitForSeconds(repeatRate);
            }
        }

        private static IEnumerator InvokeAfterFrames(Action action, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                yield return null;
            }
            action();
        }
    }
}
