/*
 * The pause switch between the window and the copy. While paused, WaitAsync waits until Resume,
 * or ends with cancellation when the token is cancelled first.
 */
namespace PhotoSafe.Core.Copy;

public sealed class PauseGate
{
    private readonly object _lock = new();
    private TaskCompletionSource? _paused;

    public bool IsPaused
    {
        get { lock (_lock) return _paused is not null; }
    }

    public void Pause()
    {
        lock (_lock) _paused ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void Resume()
    {
        TaskCompletionSource? paused;
        lock (_lock)
        {
            paused = _paused;
            _paused = null;
        }
        paused?.TrySetResult();
    }

    public Task WaitAsync(CancellationToken ct)
    {
        TaskCompletionSource? paused;
        lock (_lock) paused = _paused;
        return paused is null ? Task.CompletedTask : paused.Task.WaitAsync(ct);
    }
}
