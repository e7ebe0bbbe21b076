// Stand-in for Unity's events (UnityEngine.Events); not Unity's code. Listeners really are added,
// removed (a delegate to the same method on the same object counts as the same listener) and called.
namespace UnityEngine.Events;

public delegate void UnityAction();

public sealed class UnityEvent
{
    private readonly List<UnityAction> listeners = new();

    public void AddListener(UnityAction call) => listeners.Add(call);

    public void RemoveListener(UnityAction call) => listeners.Remove(call);

    public void Invoke()
    {
        foreach (var listener in listeners.ToArray()) listener();
    }
}
