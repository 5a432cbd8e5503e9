// Stand-in for the face-recognition analytics client library: data types, users and feature checks.
namespace NetVideo.Analytics.SDK;

public class ServerUser(string userName, string userPassword)
{
    public string UserName { get; } = userName;
    public string UserPassword { get; } = userPassword;
}

public class Bearer(string token)
{
    public string Token { get; } = token;
}

public static class ServerFeatures
{
    public static bool IsJwtSupported(Version apiVersion) => apiVersion != null && apiVersion >= new Version(2, 0);

    public static bool IsLicenseCheckingReportSupported(Version apiVersion) => apiVersion != null && apiVersion >= new Version(1, 5);
}

public class ServerInfo
{
    public string Name { get; set; }
    public string ServerID { get; set; }
    public string Version { get; set; }
    public string ApiVersion { get; set; }
}

public class LicenseCheckingInfo
{
    public List<string> Errors { get; set; } = new();
}

public class ChannelInfo
{
    public int ChannelID { get; set; }
    public string Name { get; set; }
    public bool IsEnabled { get; set; }
    public bool HasFaceModule { get; set; }
}

public class StorageSettings
{
    public string StoragePath { get; set; }
    public int MaxSizeGB { get; set; }
    public int RetentionDays { get; set; }
}

public enum Gender
{
    UnknownGender = 0,
    Woman = 1,
    Man = 2
}

public class ClassSource
{
    public string SourceName { get; set; }
    public byte[] SourceData { get; set; }
}

public class PersonGroup
{
    public string GroupID { get; set; }
    public string Name { get; set; }
}

public class PersonData
{
    public string PersonID { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string LastName { get; set; }
    public DateTime Birthdate { get; set; }
    public ClassSource ClassSource { get; set; }
    public Gender Gender { get; set; }
    public byte[] Photo { get; set; }
    public List<PersonGroup> Groups { get; set; } = new();
}

public class ModifyObjectRequest
{
    public string ObjectID { get; set; }
}
