/*
 * Anything identified by a string ID.
 */
namespace OrionIntegration.Types;

public interface IAnalyticsEntity
{
	string ID { get; }
}
