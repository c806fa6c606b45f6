/*
 * Serialises session renewal per token so at most one send is in flight and sends start at least 5
 * s apart. Run either joins the pending task or starts Complete, which waits out the rest of the
 * interval and then sends. A token change or Reset bumps the generation, so in-flight work fails
 * with a changed-login error.
 */
using System;
using System.Threading.Tasks;

namespace CourseDocuments;
internal sealed class ReaderSessionRenewal(Func<long>? clock = null, Func<int, Task>? delay = null) {
    public const int IntervalMs = 5000;
    readonly Func<long> clock = clock ?? (() => Environment.TickCount64);
    readonly Func<int, Task> delay = delay ?? (ms => Task.Delay(ms));
    readonly object gate = new();
    string? scope;
    /// <summary>
    /// Incremented on each token change or Reset; each Complete compares it with the value captured
    /// when it started.
    /// </summary>
    long generation;
    /// <summary>
    /// Clock value when the last send began; null lets the next send start immediately.
    /// </summary>
    long? lastStarted;
    Task<byte[]>? pending;

    public Task<byte[]> Run(string token, Func<Task<byte[]>> send) {
        TaskCompletionSource<byte[]> result;
        long epoch;
        lock (gate) {
            // A new token starts a new generation and forgets the previous schedule and shared
            // task.
            if (scope != token) { scope = token; generation++; lastStarted = null; pending = null; }
            // Concurrent callers for the same token share one result.
            if (pending is not null) return pending;
            // RunContinuationsAsynchronously keeps callers' continuations from running inside
            // Complete while it may still hold work.
            result = new(TaskCreationOptions.RunContinuationsAsynchronously);
            pending = result.Task;
            epoch = generation;
        }
        // Complete runs outside the lock, and its errors end up on result rather than here.
        _ = Complete(result, epoch, send);
        return result.Task;
    }
    async Task Complete(TaskCompletionSource<byte[]> result, long epoch, Func<Task<byte[]>> send) {
        try {
            while (true) {
                int wait;
                lock (gate) {
                    if (epoch != generation) throw Changed();
                    // Monotonic fixed-period schedule: response latency and exceptions never add drift.
                    wait = (int)Math.Clamp(lastStarted is { } started ? IntervalMs - (clock() - started) : 0, 0, IntervalMs);
                    // The start is stamped before sending, so the next period counts from this
                    // send's start.
                    if (wait == 0) { lastStarted = clock(); break; }
                }
                await delay(wait);
            }
            var response = await send();
            // A generation change during the send discards the response; pending is cleared only
            // if it still points at this task, so a newer one is not dropped.
            lock (gate) { if (epoch != generation) throw Changed(); if (ReferenceEquals(pending, result.Task)) pending = null; }
            result.TrySetResult(response);
        }
        catch (Exception error) {
            // Clearing pending on failure lets the next Run try again, still spaced by
            // lastStarted.
            lock (gate) { if (ReferenceEquals(pending, result.Task)) pending = null; }
            result.TrySetException(error);
        }
    }
    static Exception Changed() => new InvalidOperationException("登录状态已变更，请重新登录。");
    /// <summary>
    /// Bumping generation makes in-flight Complete calls throw Changed, and the next Run starts
    /// with no wait.
    /// </summary>
    public void Reset() {
        lock (gate) { generation++; scope = null; pending = null; lastStarted = null; }
    }
}
