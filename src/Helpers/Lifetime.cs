/*
 * Wraps a CancellationTokenSource so that disposing the object cancels its Token. The linked
 * constructor also cancels the Token when the outer token is cancelled. After the first call,
 * later sequential Dispose calls return early.
 */
using System;
using System.Threading;

namespace OrionIntegration.Helpers
{
    public class Lifetime : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private volatile bool _isDisposed;

        public CancellationToken Token { get; }

        public Lifetime()
            : this(new CancellationTokenSource())
        {
        }

        public Lifetime(CancellationToken cancellationToken)
            : this(CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
        }

        private Lifetime(CancellationTokenSource cancellationTokenSource)
        {
            _cts = cancellationTokenSource;
            Token = _cts.Token;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Cancel runs before Dispose so that callbacks registered on Token fire. Token is
            // stored at construction, so it can still be read after the source is disposed.
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}
