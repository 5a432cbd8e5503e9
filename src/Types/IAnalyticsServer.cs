/*
 * Extends IServer with person management and storage settings. It can add, delete, fetch one or
 * list persons, and it can create a realtime analytics subscription. Every async member takes a
 * cancellation token.
 */
using NetVideo.Analytics.SDK;

namespace OrionIntegration.Types;

public interface IAnalyticsServer : IServer
{
	Task AddPersonAsync(PersonData person, CancellationToken cancellationToken);

	Task DeletePersonAsync(ModifyObjectRequest modifyObjectRequest, CancellationToken cancellationToken);

	IRealtimeAnalyticsSubscription TryCreateSubscription();

	Task<PersonData> GetPersonAsync(string personID, CancellationToken token);

	Task<IReadOnlyList<PersonData>> GetPersonsAsync(CancellationToken token);

	Task<StorageSettings> GetStorageAsync(CancellationToken token);
}
