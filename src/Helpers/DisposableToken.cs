namespace OrionIntegration.Helpers;

/// <summary>
/// Runs onCreate when made and onDispose when disposed, so a subscription lives as long as the
/// token.
/// </summary>
public sealed class DisposableToken<T> : IDisposable
{
    private readonly Action<DisposableToken<T>> _onDispose;

    public DisposableToken(T instance, Action<DisposableToken<T>> onCreate, Action<DisposableToken<T>> onDispose)
    {
        Instance = instance;
        _onDispose = onDispose ?? throw new ArgumentNullException(nameof(onDispose));
        onCreate(this);
    }

    public T Instance { get; }

    public void Dispose() => _onDispose(this);
}
