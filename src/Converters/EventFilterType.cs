/*
 * Bit flags selecting object events, scene events or both; Both equals 3, and None is 0.
 */
namespace OrionIntegration.Converters;

[Flags]
internal enum EventFilterType
{
	None = 0,
	Object = 1 << 0,
	Scene = 1 << 1,
	Both = Object | Scene,
}
