// Unity engine stand-in for BrasaVia: UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Only listeners added at runtime exist here, unlike Unity's UnityEvent, which also keeps
        /// persistent listeners set in the inspector and invokes them too.
        /// </summary>
        internal readonly List<Delegate> Listeners = new List<Delegate>();
        public void RemoveAllListeners() => Listeners.Clear();
        protected void Raise(Action<Delegate> call)
        {
            foreach (var l in Listeners.ToArray()) call(l);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void RemoveListener(UnityAction call) => Listeners.Remove(call);
        public void Invoke() => Raise(l => ((UnityAction)l)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Listeners.Remove(call);
        public void Invoke(T0 arg0) => Raise(l => ((UnityAction<T0>)l)(arg0));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => Raise(l => ((UnityAction<T0, T1>)l)(arg0, arg1));
    }
}
