// Stand-in for UnityEngine.Events (UnityEvent<T>): listener lists over System.Action instead of UnityAction.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

/// <summary>Invoke calls a snapshot of the listeners, so listeners may add others.</summary>
public class UnityEvent<T>
{
    private readonly List<Action<T>> _listeners = new();

    public void AddListener(Action<T> call) => _listeners.Add(call);

    public void Invoke(T arg)
    {
        foreach (var call in _listeners.ToArray()) call(arg);
    }
}
