// Stand-in for Unity's UnityEngine.Events.UnityEvent: runtime listeners that Invoke calls in the
// order they were added. (The UnityAction delegates live with the core stand-in.)
using System.Collections.Generic;

namespace UnityEngine.Events;

public abstract class UnityEventBase
{
}

public class UnityEvent : UnityEventBase
{
    private readonly List<UnityAction> calls = new();

    public void AddListener(UnityAction call) => calls.Add(call);

    public void RemoveListener(UnityAction call) => calls.Remove(call);

    public void RemoveAllListeners() => calls.Clear();

    // Runs over a copy, so a listener may add or remove listeners while the event runs.
    public void Invoke()
    {
        foreach (var call in calls.ToArray()) call();
    }
}

public class UnityEvent<T0> : UnityEventBase
{
    private readonly List<UnityAction<T0>> calls = new();

    public void AddListener(UnityAction<T0> call) => calls.Add(call);

    public void RemoveListener(UnityAction<T0> call) => calls.Remove(call);

    public void RemoveAllListeners() => calls.Clear();

    public void Invoke(T0 arg0)
    {
        foreach (var call in calls.ToArray()) call(arg0);
    }
}
