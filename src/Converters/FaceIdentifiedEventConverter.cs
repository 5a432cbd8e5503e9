using NetVideo.Analytics.SDK;
using OrionIntegration.Types;

namespace OrionIntegration.Converters
{
    /// <summary>
    /// Maps the SDK face identification event to the integration event; only PersonID and Groups
    /// are carried over.
    /// </summary>
    internal class FaceIdentifiedEventConverter
    {
        public EventType EventType { get; } = EventType.FaceIdentified;

        public EventFilterType FilterType { get; } = EventFilterType.Object;

        /// <summary>
        /// Конвертирует событие опознавания лица из SDK Аналитики в событие интеграции с Орионом
        /// </summary>
        /// <param name="source">Маркер, который используется только идентифицированием события в интеграции</param>
        /// <param name="originalSource">Маркер канала, который является источником изначального события</param>
        public static Types.FaceIdentifiedEvent Convert(
            Marker source,
            Marker originalSource,
            NetVideo.Analytics.SDK.FaceIdentifiedEvent ev)
        {
            // Groups is assigned as the same reference, so changes to the SDK list show in the
            // result.
            return new Types.FaceIdentifiedEvent(source, originalSource)
            {
                PersonID = ev.PersonID,
                Groups = ev.Groups
            };
        }
    }
}
