/*
 * Contract for working with an Orion server. It connects with settings, disconnects, and queries
 * persons, events, readers, devices, sections, computers, entry points, access zones and server
 * time. Most queries are async and wrap their result in OrionResponse. Item types and pass modes
 * are returned directly, and the replication query returns a plain bool.
 */
using System.ComponentModel;
using Orion;
using OrionIntegration.Types;

namespace OrionIntegration.Services;

public interface IOrionService : INotifyPropertyChanged, IDisposable
{
	bool IsConnected { get; }

	Task<bool> TryConnectAsync(OrionSettings settings);

	void Disconnect();

	Task<OrionResponse<TPersonData[]>> GetPersonsWithPhotoAsync();

	Task<OrionResponse<TEvent[]>> GetConfirmationEventsAsync(int timeoutSec);

	Task<OrionResponse<TEvent[]>> GetAllEventsAsync(int timeoutSec);

	/// <summary>
	/// Confirm takes a door ID while Deny takes an item ID; both also take the computer and person
	/// IDs.
	/// </summary>
	Task<OrionResponse<bool>> ConfirmAsync(int doorId, int computerId, int personId);

	Task<OrionResponse<bool>> DenyAsync(int itemId, int computerId, int personId);

	Task<OrionResponse<IReadOnlyList<OptionType>>> GetReaderItemsAsync();

	Task<OrionResponse<IReadOnlyList<OrionEventType>>> GetEventTypesAsync();

	Task<OrionResponse<IReadOnlyList<OptionType>>> GetDevicesAsync();

	/// <summary>
	/// The only device query that is narrowed by a device ID.
	/// </summary>
	Task<OrionResponse<IReadOnlyList<OptionType>>> GetDeviceItemsAsync(int deviceId);

	Task<OrionResponse<IReadOnlyList<OptionType>>> GetSectionsAsync();

	Task<OrionResponse<IReadOnlyList<OptionType>>> GetSectionGroupsAsync();

	IReadOnlyList<OptionType> GetItemTypes();

	Task<OrionResponse<IReadOnlyList<OptionType>>> GetComputersAsync();

	Task<OrionResponse<IReadOnlyList<OptionType>>> GetEntryPointsAsync();

	Task<OrionResponse<IReadOnlyList<OptionType>>> GetAccessZonesAsync();

	Task<OrionResponse<IReadOnlyList<OptionType>>> GetPersonsWithoutPhotoAsync();

	IReadOnlyList<OptionType> GetPassModes();

	Task<bool> GetReplServiceAsync();

	Task<OrionResponse<DateTime>> GetServerTimeAsync();
}
