/*
 * Connects to an Orion Pro SOAP service, keeps the session alive, and wraps its calls in
 * OrionResponse results. TryConnectAsync builds a new client and probes it once with
 * GetReplServiceAsync through an OrionStatusChecker. It then starts a background watcher that
 * repeats the probe, logs in, and starts a timer that renews the token. The client, checker and
 * token are shared state: every query reads Client and passes _token. Disconnect clears them when
 * the probe fails, the login fails or the watcher ends. Depending on the method, queries either
 * throw or return an error response when no client is set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using OrionIntegration.Helpers;
using Microsoft.Extensions.Logging;
using Orion;
using OrionIntegration.Types;

namespace OrionIntegration.Services
{
    public class OrionService : NotifyObject, IOrionService
    {
        private bool _isConnected;
       
        /// <summary>
        /// Session token from the login. Every call that takes a token passes this field, and each
        /// timer tick replaces it with the value the renewal returns.
        /// </summary>
        private string _token;

        public bool IsConnected
        {
            get => _isConnected;
            protected set => SetProperty(ref _isConnected, value);
        }

        /// <summary>
        /// Null whenever there is no connection, so the query methods check it before anything
        /// else.
        /// </summary>
        private OrionProClient Client { get; set; }
        /// <summary>
        /// The watcher of the current connection. CheckAsync compares its own checker against this
        /// property to tell whether its connection is still the current one.
        /// </summary>
        private OrionStatusChecker Checker { get; set; }
        /// <summary>
        /// One timer instance is reused across connections and re-armed by InitializeTokenTimer on
        /// each connect.
        /// </summary>
        private readonly System.Timers.Timer _tokenTimer = new System.Timers.Timer();

        private ILogger<IOrionService> Logger { get; }

        /// <summary>
        /// The event type id used to filter events that wait for confirmation, followed by the
        /// command codes that ConfirmAsync and DenyAsync send.
        /// </summary>
        private const int ConfirmationWaitingEventId = 34;
        private const int AccessConfirmationCommand = 8;
        private const int AccessDenialCommand = 9;
        private const string ReaderTypeName = "READER";

        public OrionService(ILogger<IOrionService> logger)
        {
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<bool> TryConnectAsync(OrionSettings settings)
        {
            try
            {
                // Stopping the renewal timer first keeps a tick from renewing the previous token
                // while the client is being replaced.
                if (_tokenTimer.Enabled)
                {
                    _tokenTimer.Enabled = false;
                }
                // Host and Port are placed into a fixed plain-http SOAP path.
                var endPointAddress = new System.ServiceModel.EndpointAddress($"http://{settings.Host}:{settings.Port}/soap/IOrionPro");
                // The watcher of an earlier connection stops before the new one starts.
                Checker?.Dispose();
                Client = new OrionProClient(OrionProClient.EndpointConfiguration.IOrionProPort, endPointAddress);
                Checker = new OrionStatusChecker();
                // The first probe runs once. An unreachable service makes the whole connect fail
                // before any login is attempted.
                var isReachable = await Checker.ConnectAndCheckAsync(GetReplServiceAsync).ConfigureAwait(false);
                if (!isReachable)
                {
                    Disconnect();
                    return false;
                }

                // Checker is null here if a Disconnect ran while the probe was awaited. The
                // exception then lands in the catch below, which disconnects and returns false.
                if (Checker == null)
                {
                    throw new Exception("Checker == null");
                }
                // Started without awaiting, so the watcher runs in the background for as long as
                // the connection lasts. When it ends for any reason, CheckAsync disconnects, unless
                // a later connection has replaced its checker.
                _ = CheckAsync(Checker, isReachable);
                 
                
                // The timer is armed before the login returns, so its first tick, 200 seconds
                // later, renews whatever token the login stored.
                InitializeTokenTimer();
                // Password is passed unchanged to the parameter named md5password.
                _token = await ConnectWithToken(settings.Login, settings.Password);
                // A null or empty token counts as a failed login, and the connection is dropped;
                // only a login makes the service connected.
                if (_token == null || _token == "")
                {
                    Disconnect();
                    return false;
                }
                IsConnected = true;
                return true;
            }
            catch (Exception e)
            {
                // Only the message is logged. Any failure in these steps, including the Checker
                // check, ends with a full disconnect and false.
                Logger.LogError(e.Message);
                Disconnect();
                return false;
            }
        }
        
        /// <summary>
        /// The finally block drops the connection while this checker is the current one, whether the
        /// watcher stops because a probe failed, because it was cancelled, or because it threw.
        /// </summary>
        private async Task CheckAsync(OrionStatusChecker checker, bool status)
        {
            try
            {
                await checker.StartCheckingOrionStatusAsync(GetReplServiceAsync, status, Logger).ConfigureAwait(false);
            }
            finally
            {
                if (Checker == checker)
                    Disconnect();
            }
        }
        
        /// <summary>
        /// Safe to call more than once. The Checker dispose cancels the pending delay in the
        /// watcher, which may then call this method again through its finally block.
        /// </summary>
        public void Disconnect()
        {
            Checker?.Dispose();
            Checker = null;
            IsConnected = false;
            _tokenTimer.Enabled = false;
            Client = null;
        }

        /// <summary>
        /// Failures here are caught and come back as a response with null data and the exception
        /// text. This includes the not-connected exception from GetPersonsAsync.
        /// </summary>
        public async Task<OrionResponse<TPersonData[]>> GetPersonsWithPhotoAsync()
        {
            try
            {
                var persons = await GetPersonsAsync(true);
                return new OrionResponse<TPersonData[]>(persons.@return.OperationResult, persons.@return.ServiceError?.InnerExceptionMessage);
            }
            catch (Exception e)
            {
                return new OrionResponse<TPersonData[]>(null, e.Message);
            }
        }

        /// <summary>
        /// Removing the handler before adding it keeps repeated connects from subscribing
        /// TimerOnElapsed more than once, which would renew the token several times per tick.
        /// </summary>
        private void InitializeTokenTimer()
        {
            // 200000 milliseconds, so a renewal every 200 seconds while the timer stays enabled.
            _tokenTimer.Interval = 200000;
            _tokenTimer.Enabled = true;
            _tokenTimer.Elapsed -= TimerOnElapsed;
            _tokenTimer.Elapsed += TimerOnElapsed;
            _tokenTimer.Start();
        }

        /// <summary>
        /// Runs on a timer thread as async void, so every exception has to be caught here; nothing
        /// else would observe it.
        /// </summary>
        private async void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            try
            {
                // Skips the tick once Disconnect has cleared the client.
                if (Client == null)
                    return;
                _token = await UpdateToken(_token);
                // An empty renewal result or an exception clears IsConnected and stops further
                // ticks. Client and Checker stay set; only Disconnect clears those.
                if (string.IsNullOrEmpty(_token))
                {
                    IsConnected = false;
                    _tokenTimer.Enabled = false;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e.Message);
                IsConnected = false;
                _tokenTimer.Enabled = false;
            }
        }

        /// <summary>
        /// A service error is only logged, and OperationResult is still returned. TryConnectAsync
        /// treats a null or empty value as a failed login.
        /// </summary>
        private async Task<string> ConnectWithToken(string login, string md5password)
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }

            var response = await Client.GetLoginTokenAsync(login, md5password);
            var error = response.@return.ServiceError;
            if (error != null)
            {
                    Logger.LogError(error.InnerExceptionMessage);
            }
            return response.@return.OperationResult;
        }

        /// <summary>
        /// Works like ConnectWithToken. TimerOnElapsed stores the returned value in _token even
        /// when it is empty.
        /// </summary>
        private async Task<string> UpdateToken(string token)
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            
            var response = await Client.ExtendTokenExpirationAsync(token);
            var error = response.@return.ServiceError;
            if (error != null)
            {
                Logger.LogError(error.InnerExceptionMessage);
            }
            return response.@return.OperationResult;
        }

        /// <summary>
        /// Throws when not connected. The first argument sent is the negation of withPhoto, and the
        /// token is the current _token.
        /// </summary>
        private async Task<GetPersonsResponse> GetPersonsAsync(bool withPhoto)
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            return await Client.GetPersonsAsync(!withPhoto, 0, 0, null, false, false, _token);
        }

        public async Task<OrionResponse<TEvent[]>> GetConfirmationEventsAsync(int timeoutSec)
        {
            // The client is taken once, so a disconnect while the time is awaited can't null it.
            var client = Client;
            if (client == null)
                return new OrionResponse<TEvent[]>(null, "Орион не подключен");
            // GetServerTimeAsync reads Client again and returns local DateTime.Now with an error
            // text if it has been cleared meanwhile. Only Result is used, so the window then rests
            // on local time.
            var serverTime = await GetServerTimeAsync();
            // With timeoutSec 30 and a server time of 12:00:30, events are requested from
            // 12:00:00 to 12:00:30.
            var beginTime = serverTime.Result - TimeSpan.FromSeconds(timeoutSec);
            var endTime = serverTime.Result;
            var eventType = new TEventType { Id = ConfirmationWaitingEventId };
            var response = await client.GetEventsAsync(beginTime, endTime, new []{eventType},
                0, 0, null, null, null, null, _token);
            return new OrionResponse<TEvent[]>(response.@return.OperationResult, response.@return.ServiceError?.InnerExceptionMessage);
        }
        
        /// <summary>
        /// Uses the same time window as GetConfirmationEventsAsync, but passes null where that
        /// method passes the confirmation event type filter.
        /// </summary>
        public async Task<OrionResponse<TEvent[]>> GetAllEventsAsync(int timeoutSec)
        {
            var client = Client;
            if (client == null)
                return new OrionResponse<TEvent[]>(null, "Орион не подключен");
            var serverTime = await GetServerTimeAsync();
            var beginTime = serverTime.Result - TimeSpan.FromSeconds(timeoutSec);
            var endTime = serverTime.Result;
            var response = await client.GetEventsAsync(beginTime, endTime, null,
                0, 0, null, null, null, null, _token);
            return new OrionResponse<TEvent[]>(response.@return.OperationResult, response.@return.ServiceError?.InnerExceptionMessage);
        }
        
        /// <summary>
        /// A missing client yields DateTime.Now together with the error text, not an exception, so
        /// callers that read only Result get local time.
        /// </summary>
        public async Task<OrionResponse<DateTime>> GetServerTimeAsync()
        {
            if (Client == null)
                return new OrionResponse<DateTime>(DateTime.Now, "Орион не подключен");
            var response = await Client.GetServiceInfoAsync();
            return new OrionResponse<DateTime>(response.@return.OperationResult.ServerTime, response.@return.ServiceError?.InnerExceptionMessage);
        }

        /// <summary>
        /// Throws when not connected instead of returning an error response. The door is addressed
        /// as an ACCESSPOINT item on the given computer, and the trace is written once the call
        /// returns, whatever Success says.
        /// </summary>
        public async Task<OrionResponse<bool>> ConfirmAsync(int doorId, int computerId, int personId)
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var controlItemsResponse = await Client.ControlItemsAsync(_token, new[]{new TItem{ItemId = doorId, ItemType = "ACCESSPOINT", ComputerId = computerId}},
                AccessConfirmationCommand, 1, personId, 0);
            Logger.LogTrace("Confirmation to Orion sent");
            return new OrionResponse<bool>(controlItemsResponse.@return.Success, controlItemsResponse.@return.ServiceError?.InnerExceptionMessage);
        }
        
        /// <summary>
        /// Sends the same request as ConfirmAsync, with AccessDenialCommand in place of
        /// AccessConfirmationCommand.
        /// </summary>
        public async Task<OrionResponse<bool>> DenyAsync(int itemId, int computerId, int personId)
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var controlItemsResponse = await Client.ControlItemsAsync(_token, new[]{new TItem{ItemId = itemId, ItemType = "ACCESSPOINT", ComputerId = computerId}},
                AccessDenialCommand, 1, personId, 0);
            Logger.LogTrace("Denial to Orion sent");
            return new OrionResponse<bool>(controlItemsResponse.@return.Success, controlItemsResponse.@return.ServiceError?.InnerExceptionMessage);
        }

        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetReaderItemsAsync()
        {
            if (Client == null)
                return new OrionResponse<IReadOnlyList<OptionType>>(null, "Орион не подключен");
            // Asks only for items of the READER type, and each result keeps just Id and Name.
            var response = await Client.GetDevicesItemsAsync(new[] { ReaderTypeName }, _token);
            var readerItems = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = x.Name
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(readerItems, response.@return.ServiceError?.InnerExceptionMessage);
        }

        public async Task<OrionResponse<IReadOnlyList<OrionEventType>>> GetEventTypesAsync()
        {
            if (Client == null)
                return new OrionResponse<IReadOnlyList<OrionEventType>>(null, "Орион не подключен");
            var response = await Client.GetEventTypesAsync(_token);
            var eventTypes = response.@return.OperationResult.Select(Convert).ToList();
            return new OrionResponse<IReadOnlyList<OrionEventType>>(eventTypes, response.@return.ServiceError?.InnerExceptionMessage);
        }

        /// <summary>
        /// A field-by-field copy of the service type into the application's own event type.
        /// </summary>
        private static OrionEventType Convert(TEventType type)
        {
            return new OrionEventType()
            {
                Id = type.Id, 
                CharId = type.CharId, 
                Description = type.Description,
                Category = type.Category, 
                HexColor = type.HexColor, 
                IsAlarm = type.IsAlarm, 
                Comments = type.Comments
            };
        }
            
        #region Получение настроек

        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetDevicesAsync()
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var response = await Client.GetDevicesAsync(_token);
            // Each name is the device name and a space. When IpAddress is set, a second space and
            // the address in parentheses follow, so a device without an address keeps a trailing
            // space.
            var deviceItems = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = x.Name + " " + ((string.IsNullOrEmpty(x.IpAddress))? "":" (" + x.IpAddress + ")")
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(deviceItems, response.@return.ServiceError?.InnerExceptionMessage);
        }

        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetDeviceItemsAsync(int deviceId)
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var response = await Client.GetDeviceItemsAsync(deviceId, _token);
            // A Name of "Relay" with Address 3 becomes "Relay (3)".
            var deviceItems = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = $"{x.Name} ({x.Address})"
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(deviceItems, response.@return.ServiceError?.InnerExceptionMessage);
        }

        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetSectionsAsync()
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var response = await Client.GetSectionsAsync(false, _token);
            var sectionItems = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = x.Name
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(sectionItems, response.@return.ServiceError?.InnerExceptionMessage);
        }
            
        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetSectionGroupsAsync()
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var response = await Client.GetSectionsGroupsAsync(false, _token);
            var sectionGroupItems = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = x.Name
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(sectionGroupItems, response.@return.ServiceError?.InnerExceptionMessage);
        }

        /// <summary>
        /// Built from fixed labels on each call without contacting the service, so it works while
        /// disconnected. The ids run from 1 to 8.
        /// </summary>
        public IReadOnlyList<OptionType> GetItemTypes()
        {
            var result = new Dictionary<int, string>
            {
                [1] = "раздел",
                [2] = "вход (шлейф)",
                [3] = "устройство",
                [4] = "считыватель",
                [5] = "выход (реле)",
                [6] = "зона доступа",
                [7] = "точка доступа (дверь)",
                [8] = "группа разделов",
            }.Select(x => new OptionType()
            {
                Id = x.Key,
                Name = x.Value
            })
                .ToList();

            return result;
        }

        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetComputersAsync()
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var response = await Client.GetComputersAsync(_token);
            var computerItems = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = x.Name
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(computerItems, response.@return.ServiceError?.InnerExceptionMessage);
        }

        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetEntryPointsAsync()
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var response = await Client.GetEntryPointsAsync(0,0, _token);
            var entryPointItems = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = x.Name
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(entryPointItems, response.@return.ServiceError?.InnerExceptionMessage);
        }

        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetAccessZonesAsync()
        {
            if (Client == null)
            {
                throw new Exception("Орион не подключен");
            }
            var response = await Client.GetAccessZonesAsync(_token);
            var accessZoneItems = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = x.Name
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(accessZoneItems, response.@return.ServiceError?.InnerExceptionMessage);
        }

        /// <summary>
        /// Has no try/catch, so the not-connected exception from GetPersonsAsync reaches the
        /// caller. Names join last, first and middle name with spaces, and a null part becomes an
        /// empty string, leaving an extra space.
        /// </summary>
        public async Task<OrionResponse<IReadOnlyList<OptionType>>> GetPersonsWithoutPhotoAsync()
        {
            var response = await GetPersonsAsync(false);
            var persons = response.@return.OperationResult.Select(x => new OptionType()
            {
                Id = x.Id, Name = x.LastName + " " + x.FirstName + " " + x.MiddleName
            }).ToList();
            return new OrionResponse<IReadOnlyList<OptionType>>(persons, response.@return.ServiceError?.InnerExceptionMessage);
        }

        /// <summary>
        /// A fixed list of three modes with ids 1, 2 and 0, built without contacting the service.
        /// </summary>
        public IReadOnlyList<OptionType> GetPassModes()
        {
            var result = new Dictionary<int, string>
            {
                [1] = "Вход",
                [2] = "Выход",
                [0] = "Не определен"
            }.Select(x => new OptionType()
                {
                    Id = x.Key,
                    Name = x.Value
                })
                .ToList();

            return result;
        }
         

        #endregion

        /// <summary>
        /// The probe used for the first reachability check and by the watcher. Any exception,
        /// including the one for a missing client, turns into false, so the probe itself never
        /// throws.
        /// </summary>
        public async Task<bool> GetReplServiceAsync()
        {
            try
            {
                if (Client == null)
                {
                    throw new Exception("Орион не подключен");
                }
                var response = await Client.GetReplServiceAsync();
                return response.@return;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unsubscribes, stops and disposes the renewal timer, then clears Client. Checker is not
        /// touched here; Disconnect is what disposes it.
        /// </summary>
        public void Dispose()
        {
            _tokenTimer.Elapsed -= TimerOnElapsed;
            _tokenTimer.Stop();
            _tokenTimer.Dispose();
            Client = null;
        }
    }
}
