// Stand-in for the video server client library: a connection to one video server over HTTP
// (credentials, settings, channels, automation) that checks the server every few seconds.
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;

namespace NetVideo;

public abstract class NetVideoServer : INotifyPropertyChanged
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(3);
    private readonly HttpClient _http;
    private CancellationTokenSource _checking;
    private string _host;
    private ushort _port;
    private string _version;
    private bool _canConnect;

    protected NetVideoServer(string host, ushort port)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _port = port;
        _http = new HttpClient { BaseAddress = new Uri($"http://{host}:{port}/netvideo/"), Timeout = TimeSpan.FromSeconds(10) };
        Automation = new NetVideoAutomation(this);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler<DisconnectedEventArgs> Disconnected;

    public string Host { get => _host; protected set => Set(ref _host, value); }

    public ushort Port { get => _port; protected set => Set(ref _port, value); }

    /// <summary>Version text as the server reports it.</summary>
    public string Version
    {
        get => _version;
        protected set
        {
            if (Set(ref _version, value))
                OnPropertyChanged(nameof(DisplayVersion));
        }
    }

    public Version DisplayVersion => System.Version.TryParse(_version, out var v) ? v : null;

    /// <summary>True once the server accepted the credentials; false when it refused them.</summary>
    public bool CanConnect { get => _canConnect; protected set => Set(ref _canConnect, value); }

    public NetVideoServerSettings Settings { get; private set; } = new NetVideoServerSettings();

    public NetVideoChannels Channels { get; private set; } = new NetVideoChannels(new List<NetVideoChannel>());

    public NetVideoAutomation Automation { get; }

    protected string Login { get; set; }

    protected string Password { get; set; }

    /// <summary>
    /// Asks the server with the credentials. Refused credentials leave CanConnect false; an unreachable
    /// server throws. On success it keeps checking the server until Close.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        using var response = await SendAsync("server", cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            CanConnect = false;
            return;
        }
        response.EnsureSuccessStatusCode();
        var info = JsonConvert.DeserializeObject<ServerInfo>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        Settings = info.Settings ?? new NetVideoServerSettings();
        Channels = new NetVideoChannels(info.Channels ?? new List<NetVideoChannel>());
        Version = info.Version;
        CanConnect = true;
        StartChecking();
    }

    /// <summary>Stops checking the server and drops the connection; it can't be used afterwards.</summary>
    public void Close()
    {
        var checking = Interlocked.Exchange(ref _checking, null);
        checking?.Cancel();
        _http.Dispose();
    }

    internal async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(path, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException("The video server refused the credentials.");
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    private Task<HttpResponseMessage> SendAsync(string path, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Login}:{Password}"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
        return _http.SendAsync(request, cancellationToken);
    }

    private void StartChecking()
    {
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _checking, cts)?.Cancel();
        _ = Task.Run(() => CheckLoopAsync(cts.Token));
    }

    private async Task CheckLoopAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Task.Delay(CheckInterval, token).ConfigureAwait(false);
                bool refused;
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                    timeout.CancelAfter(CheckInterval);
                    using var response = await SendAsync("ping", timeout.Token).ConfigureAwait(false);
                    refused = response.StatusCode == HttpStatusCode.Unauthorized;
                    if (!refused)
                        response.EnsureSuccessStatusCode();
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // The server is gone (refused, timed out or failed): report it once and stop.
                    Close();
                    Disconnected?.Invoke(this, new DisconnectedEventArgs());
                    return;
                }
                if (refused)
                {
                    Close();
                    CanConnect = false;
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private sealed class ServerInfo
    {
        public string Version { get; set; }
        public NetVideoServerSettings Settings { get; set; }
        public List<NetVideoChannel> Channels { get; set; }
    }
}

/// <summary>A server reached directly by host and port.</summary>
public class DirectConnectedServer : NetVideoServer
{
    public DirectConnectedServer(string host, ushort port) : base(host, port)
    {
    }

    public void SetCredentials(string login, string password)
    {
        Login = login ?? throw new ArgumentNullException(nameof(login));
        Password = password ?? throw new ArgumentNullException(nameof(password));
    }
}

public class DisconnectedEventArgs : EventArgs
{
}
