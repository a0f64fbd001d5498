/*
 * Extension methods that make a TaskCompletionSource's task end as canceled once a delay passes.
 * If a result, fault or cancel arrives first, it is kept. The millisecond overloads only convert
 * the value and call the TimeSpan versions. The returned task is the source's own task, not a
 * wrapper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace aldalix.libs.extends;

public static class TaskCompletionSourceExtends
{
    /// <summary>
    ///     设置超时后退出任务
    /// </summary>
    /// <param name="tcs"></param>
    /// <param name="millisecondsDelay"></param>
    /// <returns>任务</returns>
    public static Task<T> WithTimeout<T>(this TaskCompletionSource<T> tcs, int millisecondsDelay)
    {
        // A delay of -1 ms becomes an infinite timeout. Other negative values make the
        // CancellationTokenSource constructor throw.
        return WithTimeout<T>(tcs, TimeSpan.FromMilliseconds(millisecondsDelay));
    }

    /// <summary>
    ///     设置超时后退出任务
    /// </summary>
    /// <param name="tcs"></param>
    /// <param name="ts"></param>
    /// <returns>任务</returns>
    public static Task<T> WithTimeout<T>(this TaskCompletionSource<T> tcs, TimeSpan ts)
    {
        // The timer starts here, so the timeout counts from this call, not from when the task is
        // awaited.
        var cts = new CancellationTokenSource(ts);
        cts.Token.Register(() =>
        {
            // TrySetCanceled does not throw if another thread completes the task at the same
            // moment. The first completion wins.
            if (!tcs.Task.IsCompleted) tcs.TrySetCanceled(cts.Token);
            cts.Cancel();
        });
        // Awaiting this after a timeout throws a TaskCanceledException that carries this token.
        return tcs.Task;
    }

    /// <summary>
    ///     设置超时后退出任务
    /// </summary>
    /// <param name="tcs"></param>
    /// <param name="millisecondsDelay"></param>
    /// <returns>任务</returns>
    public static Task WithTimeout(this TaskCompletionSource tcs, int millisecondsDelay)
    {
        return WithTimeout(tcs, TimeSpan.FromMilliseconds(millisecondsDelay));
    }

    /// <summary>
    ///     设置超时后退出任务
    /// </summary>
    /// <param name="tcs"></param>
    /// <param name="ts"></param>
    /// <returns>任务</returns>
    public static Task WithTimeout(this TaskCompletionSource tcs, TimeSpan ts)
    {
        var cts = new CancellationTokenSource(ts);
        cts.Token.Register(() =>
        {
            if (!tcs.Task.IsCompleted) tcs.TrySetCanceled(cts.Token);
            cts.Cancel();
        });
        return tcs.Task;
    }
}
