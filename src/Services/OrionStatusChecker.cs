/*
 * Runs the reachability probe for OrionService, once on connect and then in a loop every 10
 * seconds. Disposing the checker disposes the Lifetime whose token the loop's delay waits on.
 */
using Microsoft.Extensions.Logging;
using OrionIntegration.Helpers;

namespace OrionIntegration.Services
{
    internal class OrionStatusChecker : IDisposable
    {
        private readonly TimeSpan _checkingTime = TimeSpan.FromSeconds(10);
        private readonly Lifetime _lifetime = new Lifetime();

        public delegate Task<bool> ConnectHandler();
        
        
        public async Task<bool> ConnectAndCheckAsync(ConnectHandler connect)
        {
            return await connect.Invoke().ConfigureAwait(false);
        }

        /// <summary>
        /// With status true, the loop ends by returning false on a failed probe or by an exception
        /// from the delay or the probe. A true result needs status false and a successful probe.
        /// </summary>
        public async Task<bool> StartCheckingOrionStatusAsync(ConnectHandler connect, bool status, ILogger logger)
        {
            bool connectStatus;
            do
            {
                await Task.Delay(_checkingTime, _lifetime.Token).ConfigureAwait(false);
                connectStatus = await connect.Invoke().ConfigureAwait(false);
                if (!connectStatus)
                {
                    return false;
                }
            } while (status == connectStatus);

            return true;
        }

        private void Stop()
        {
            _lifetime.Dispose();
        }


        public void Dispose()
        {
            Stop();
        }
    }
}
