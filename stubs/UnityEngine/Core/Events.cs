// Stand-in for UnityEngine.Events (Unity's own engine is not available here): UnityEvent<T0> and
// UnityAction<T0> with runtime listeners that Invoke calls in the order they were added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Listeners added at run time are not serialized: Instantiate's copy starts without them, as in Unity.
        [NonSerialized] internal List<Delegate> listeners = new List<Delegate>();

        internal Delegate[] Snapshot() => listeners.ToArray();
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Snapshot()) a(arg0); }
    }
}
