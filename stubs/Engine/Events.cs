// Stand-in for UnityEngine.Events (UnityEvent, UnityEvent<T>): listener lists over System.Action instead of UnityAction.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

/// <summary>Invoke calls a snapshot of the listeners, so listeners may add or remove others.</summary>
public class UnityEvent
{
    private readonly List<Action> _listeners = new();

    public void AddListener(Action call) => _listeners.Add(call);
    public void RemoveAllListeners() => _listeners.Clear();

    public void Invoke()
    {
        foreach (var call in _listeners.ToArray()) call();
    }
}

public class UnityEvent<T>
{
    private readonly List<Action<T>> _listeners = new();

    public void AddListener(Action<T> call) => _listeners.Add(call);
    public void RemoveListener(Action<T> call) => _listeners.Remove(call);
    public void RemoveAllListeners() => _listeners.Clear();

    public void Invoke(T arg)
    {
        foreach (var call in _listeners.ToArray()) call(arg);
    }
}
