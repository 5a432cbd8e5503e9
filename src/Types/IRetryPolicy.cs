/*
 * Supplies reconnect delays as a sequence, which can be produced lazily.
 */
namespace OrionIntegration.Types;

public interface IRetryPolicy
{
	IEnumerable<TimeSpan> ReconnectDelays { get; }
}
