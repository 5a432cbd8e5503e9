// Stand-in for the access-control server's SOAP client library: each operation is one JSON POST
// to {endpoint address}/{operation}; a failed connection or HTTP error throws, as a SOAP call would.
using System.ServiceModel;
using System.Text;
using Newtonsoft.Json;

namespace Orion;

public class OrionProClient
{
    public enum EndpointConfiguration { IOrionProPort }

    // Dates travel with their offset and are read back as local time on both sides; nulls are left out.
    private static readonly JsonSerializerSettings Json = new() { DateTimeZoneHandling = DateTimeZoneHandling.Local, NullValueHandling = NullValueHandling.Ignore };
    private static readonly HttpClient Http = new();
    private readonly string _address;

    /// <summary>
    /// endpointConfiguration is ignored in this stub and every call goes out as a JSON POST, unlike
    /// a WCF client generated for this port, which uses that value to choose its binding.
    /// </summary>
    public OrionProClient(EndpointConfiguration endpointConfiguration, EndpointAddress remoteAddress)
    {
        _address = remoteAddress.Uri.AbsoluteUri.TrimEnd('/');
    }

    public Task<OperationReply<bool>> GetReplServiceAsync() =>
        Send<OperationReply<bool>>("GetReplService", new { });

    public Task<OperationReply<TOperationResult<TServiceInfo>>> GetServiceInfoAsync() =>
        Call<TServiceInfo>("GetServiceInfo", new { });

    public Task<OperationReply<TOperationResult<string>>> GetLoginTokenAsync(string login, string password) =>
        Call<string>("GetLoginToken", new { login, password });

    public Task<OperationReply<TOperationResult<string>>> ExtendTokenExpirationAsync(string token) =>
        Call<string>("ExtendTokenExpiration", new { token });

    public Task<GetPersonsResponse> GetPersonsAsync(bool withoutPhoto, int offset, int count, int[] personIds,
        bool onlyWithPhoto, bool sortByLastName, string token) =>
        Send<GetPersonsResponse>("GetPersons", new { withoutPhoto, offset, count, personIds, onlyWithPhoto, sortByLastName, token });

    public Task<OperationReply<TOperationResult<TEvent[]>>> GetEventsAsync(DateTime beginTime, DateTime endTime,
        TEventType[] eventTypes, int offset, int count, int[] personIds, int[] itemIds, int[] sectionIds,
        int[] accessZoneIds, string token) =>
        Call<TEvent[]>("GetEvents", new { beginTime, endTime, eventTypes, offset, count, personIds, itemIds, sectionIds, accessZoneIds, token });

    public Task<ControlItemsResponse> ControlItemsAsync(string token, TItem[] items, int command, int mode, int personId, int data) =>
        Send<ControlItemsResponse>("ControlItems", new { token, items, command, mode, personId, data });

    public Task<OperationReply<TOperationResult<TEventType[]>>> GetEventTypesAsync(string token) =>
        Call<TEventType[]>("GetEventTypes", new { token });

    public Task<OperationReply<TOperationResult<TDevice[]>>> GetDevicesAsync(string token) =>
        Call<TDevice[]>("GetDevices", new { token });

    public Task<OperationReply<TOperationResult<TDeviceItem[]>>> GetDeviceItemsAsync(int deviceId, string token) =>
        Call<TDeviceItem[]>("GetDeviceItems", new { deviceId, token });

    public Task<OperationReply<TOperationResult<TDeviceItem[]>>> GetDevicesItemsAsync(string[] itemTypes, string token) =>
        Call<TDeviceItem[]>("GetDevicesItems", new { itemTypes, token });

    public Task<OperationReply<TOperationResult<TNamedItem[]>>> GetSectionsAsync(bool sortByName, string token) =>
        Call<TNamedItem[]>("GetSections", new { sortByName, token });

    public Task<OperationReply<TOperationResult<TNamedItem[]>>> GetSectionsGroupsAsync(bool sortByName, string token) =>
        Call<TNamedItem[]>("GetSectionsGroups", new { sortByName, token });

    public Task<OperationReply<TOperationResult<TNamedItem[]>>> GetComputersAsync(string token) =>
        Call<TNamedItem[]>("GetComputers", new { token });

    public Task<OperationReply<TOperationResult<TNamedItem[]>>> GetEntryPointsAsync(int offset, int count, string token) =>
        Call<TNamedItem[]>("GetEntryPoints", new { offset, count, token });

    public Task<OperationReply<TOperationResult<TNamedItem[]>>> GetAccessZonesAsync(string token) =>
        Call<TNamedItem[]>("GetAccessZones", new { token });

    private Task<OperationReply<TOperationResult<T>>> Call<T>(string operation, object args) =>
        Send<OperationReply<TOperationResult<T>>>(operation, args);

    private async Task<TReply> Send<TReply>(string operation, object args)
    {
        using var content = new StringContent(JsonConvert.SerializeObject(args, Json), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync($"{_address}/{operation}", content).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        return JsonConvert.DeserializeObject<TReply>(body, Json);
    }
}
