/*
 * Exposes an external source marker for an analyzer.
 */
namespace OrionIntegration.Types;

public interface IAnalyzer
{
	Marker ExternalSource { get; }
}
