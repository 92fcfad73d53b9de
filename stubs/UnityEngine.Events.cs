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
        // Used when a component holding the event is cloned (Instantiate).
        internal void CopyListenersFrom(UnityEvent other) { if (other != null) _listeners.AddRange(other._listeners); }
        public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        internal void CopyListenersFrom(UnityEvent<T0> other) { if (other != null) _listeners.AddRange(other._listeners); }
        public void Invoke(T0 arg0) { foreach (var l in _listeners.ToArray()) l(arg0); }
    }
}
