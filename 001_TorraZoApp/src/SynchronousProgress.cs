using System;

namespace TorraZo.App;

// Reports progress by invoking the handler directly on the reporting thread.
internal sealed class SynchronousProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    public SynchronousProgress(Action<T> handler)
    {
        _handler = handler;
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, nothing is posted to a captured context; Report blocks until the
    /// handler returns.
    /// </summary>
    public void Report(T value)
    {
        _handler(value);
    }
}
