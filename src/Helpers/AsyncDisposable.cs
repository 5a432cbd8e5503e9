/*
 * Static entry point that forwards to AsyncDisposableToken.CreateAsync, so the type argument can
 * be inferred from arg.
 */
using System;
using System.Threading.Tasks;

namespace OrionIntegration.Helpers;

public static class AsyncDisposable
{
    public static Task<AsyncDisposableToken<T>> CreateAsync<T>(T arg, Func<T, Task> onInit, Func<T, Task> onDispose)
    {
        return AsyncDisposableToken<T>.CreateAsync(arg, onInit, onDispose);
    }
}
