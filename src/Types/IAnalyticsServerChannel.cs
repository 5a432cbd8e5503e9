/*
 * A server channel that also reports whether a face module is present.
 */
namespace OrionIntegration.Types;

public interface IAnalyticsServerChannel : IServerChannel
{
	bool HasFaceModule { get; }
}
