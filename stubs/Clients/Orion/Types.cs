// Stand-in for the access-control server's SOAP client library: the data types its operations carry.
namespace Orion;

public class OperationReply<T>
{
    public T @return { get; set; }
}

public class TOperationResult<T>
{
    public T OperationResult { get; set; }
    public bool Success { get; set; }
    public TServiceError ServiceError { get; set; }
}

public class TServiceError
{
    public string InnerExceptionMessage { get; set; }
}

public class GetPersonsResponse : OperationReply<TOperationResult<TPersonData[]>> { }

public class ControlItemsResponse : OperationReply<TOperationResult<bool>> { }

public class TServiceInfo
{
    public DateTime ServerTime { get; set; }
}

public class TPersonData
{
    public int Id { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string LastName { get; set; }
    public DateTime BirthDate { get; set; }
    public int Sex { get; set; }
    public byte[] Photo { get; set; }
}

public class TEventType
{
    public int Id { get; set; }
    public string CharId { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public string HexColor { get; set; }
    public bool IsAlarm { get; set; }
    public string Comments { get; set; }
}

public class TEvent
{
    public string EventId { get; set; }
    public DateTime EventDate { get; set; }
    public int EventTypeId { get; set; }
    public int AccessPointId { get; set; }
    public int SectionId { get; set; }
    public int ItemId { get; set; }
    public string ItemType { get; set; }
    public int ComputerId { get; set; }
    public int AccessZoneId { get; set; }
    public int PassMode { get; set; }
    public int PersonId { get; set; }
    public string LastName { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string Description { get; set; }
    public string CardNo { get; set; }
    public string TabNum { get; set; }
    public bool IsBlocked { get; set; }
    public bool IsNoRights { get; set; }
    public bool IsBrokenAntipassback { get; set; }
    public bool IsBrokenTimeWindow { get; set; }
    public bool IsExpired { get; set; }
    public bool IsAdditionalCodeInputError { get; set; }
    public bool IsDuressCode { get; set; }
    public bool IsConfirmationCodeError { get; set; }
    public bool IsConfirmationWaiting { get; set; }
}

public class TItem
{
    public int ItemId { get; set; }
    public string ItemType { get; set; }
    public int ComputerId { get; set; }
}

/// <summary>An entry of the plain lists: sections, section groups, computers, entry points, access zones.</summary>
public class TNamedItem
{
    public int Id { get; set; }
    public string Name { get; set; }
}

public class TDevice : TNamedItem
{
    public string IpAddress { get; set; }
}

public class TDeviceItem : TNamedItem
{
    public string Address { get; set; }
}
