// Stand-in for the engine's event types (UnityEngine.Events): listener lists that Invoke calls in order.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
        internal void CopyListenersFrom(UnityEvent other) { if (other != null) _listeners.AddRange(other._listeners); } // placeholder: listener copy for cloned UI components (for ui)
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var l in _listeners.ToArray()) l(arg0); }
        internal void CopyListenersFrom(UnityEvent<T0> other) { if (other != null) _listeners.AddRange(other._listeners); } // placeholder: listener copy for cloned UI components (for ui)
    }
}
