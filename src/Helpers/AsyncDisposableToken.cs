/*
 * Pairs an async setup action with a matching async teardown on the same argument, so a caller can
 * wrap a scope in await using. onInit runs during creation, and onDispose runs on DisposeAsync.
 */
using System;
using System.Threading.Tasks;

namespace OrionIntegration.Helpers;

public sealed class AsyncDisposableToken<T> : IAsyncDisposable
{
    private readonly T _arg;
    private readonly Func<T, Task> _onDispose;

    private AsyncDisposableToken(T arg, Func<T, Task> onDispose)
    {
        _onDispose = onDispose;
        _arg = arg;
    }

    public static async Task<AsyncDisposableToken<T>> CreateAsync(T arg, Func<T, Task> onInit, Func<T, Task> onDispose)
    {
        var token = new AsyncDisposableToken<T>(arg, onDispose);
        // If onInit throws, the token is never returned, so onDispose is not called for a setup
        // that failed.
        await onInit(arg);
        return token;
    }

    public async ValueTask DisposeAsync()
    {
        await _onDispose(_arg);
    }
}
