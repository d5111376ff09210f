/*
 * Represents one 2N door unit backed by a REC_Recurso record. The constructor reads address, login
 * and door-time settings from that record, builds a Digest-authenticated HttpClient against https
 * on the unit's IP, and starts in IdleStatus. Init, Reset, DownloadDeviceLog, CheckUsersAccess and
 * CheckConnection are fire-and-forget entry points that take semaphoreSlim and hand a
 * Portero2NProcessType to controlFlujo. The status classes then call back into the device methods
 * here: ping, system info, user directory, event log, config, restart and door switch. Each device
 * call checks httpClient first and throws HttpRequestException once Stop has cleared it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Servicio_Porteros2N.EstadosPortero2N;
using Servicio_Porteros2N.Service;
using Servicio_Porteros2N.View;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BD;
using Servicio_Porteros2N.Properties;

namespace Servicio_Porteros2N.Model
{
    public class Portero2N
    {
        public string MACAddress { get; set; }
        public string IPAddress { get; set; }

        /// <summary>
        /// -1 when no Recurso is set, as with the parameterless constructor; logging passes this
        /// value as the terminal id.
        /// </summary>
        public int TerminalID => Recurso?.ID ?? -1;

        /// <summary>
        /// Null when there is no Recurso.
        /// </summary>
        public int? ZoneID => Recurso?.IDZona;

        public string LoginUser { get; set; }

        public string LoginPass { get; set; }

        /// <summary>
        /// Set from the TiempoAbierto setting; -1 marks a missing or non-integer value.
        /// </summary>
        public int OpenDoorTime { get; set; }

        /// <summary>
        /// Timeout in milliseconds passed to SendPingAsync in EnviarPing; a reply slower than this
        /// comes back with a non-Success status.
        /// </summary>
        public int MaxMiliSegundosRespuestaPING { get; set; } = 500;

        /// <summary>
        /// Capacity one: Init, Reset, DownloadDeviceLog, CheckUsersAccess and CheckConnection take
        /// it, so only one device process runs at a time per unit; Stop takes it to free the client.
        /// </summary>
        private readonly SemaphoreSlim semaphoreSlim = new SemaphoreSlim(1, 1);

        private readonly Servicio_Porteros2N.Service.Servicio_Porteros2N servicio_Porteros2N;

        /// <summary>
        /// Runs the process flows. It is null after Stop and never created by the parameterless
        /// constructor, so the entry points test it before taking the semaphore.
        /// </summary>
        private StatusFlowManager controlFlujo;

        private readonly HttpClientHandler httpClientHandler;

        /// <summary>
        /// Null after Stop or with the parameterless constructor; each device call checks it and
        /// throws HttpRequestException, which CheckingConnectionStatus treats like any HTTP
        /// failure.
        /// </summary>
        private HttpClient httpClient;

        public string Nombre => Recurso?.Nombre;

        public GenericStatus2NDevice EstadoActivo { get; set; }

        public string Comentarios { get; set; }

        public REC_Recurso Recurso { get; private set; }

        /// <summary>
        /// Leaves Recurso, controlFlujo, httpClient and the service null: TerminalID is -1, the
        /// process entry points do nothing, and device calls throw HttpRequestException.
        /// </summary>
        public Portero2N()
        {
            
        }

        public Portero2N(REC_Recurso terminalBD, Servicio_Porteros2N.Service.Servicio_Porteros2N  servicio_Porteros2N)
        {
            this.Recurso = terminalBD;

            // Settings are read by key and used as given, so DireccionIP must already be a host or
            // address that both UriBuilder and Ping accept.
            this.MACAddress = terminalBD.GetCampoConfiguracion("DireccionMAC");
            this.IPAddress = terminalBD.GetCampoConfiguracion("DireccionIP");
            this.LoginUser = terminalBD.GetCampoConfiguracion("LoginUser");
            this.LoginPass = terminalBD.GetCampoConfiguracion("LoginPassword");
            if(int.TryParse(terminalBD.GetCampoConfiguracion("TiempoAbierto"), out var doorTime))
                this.OpenDoorTime = doorTime;
            else
                this.OpenDoorTime = -1;

            // The credential is registered for the unit's https root with the Digest scheme only,
            // so the handler answers only a Digest challenge under that URI. BaseAddress lets the
            // device calls use relative /api paths.
            var uriBuilder = new UriBuilder($"https://{IPAddress}");
            var credCache = new CredentialCache() { { uriBuilder.Uri, "Digest", new NetworkCredential(LoginUser, LoginPass) } };
            httpClientHandler = new HttpClientHandler() { Credentials = credCache };
            httpClient = new HttpClient(httpClientHandler) { BaseAddress = uriBuilder.Uri };

            // The flow manager and the active IdleStatus both hold this instance. SetActive runs
            // before servicio_Porteros2N is assigned, so any OnModify reached during it has no
            // service to notify.
            controlFlujo = new StatusFlowManager(this);
            EstadoActivo = new IdleStatus().SetContext(this);
            EstadoActivo.SetActive();

            this.servicio_Porteros2N = servicio_Porteros2N;
        }

        internal string GetServiceAutomationURL()
        {
            return servicio_Porteros2N.EmbedioURL;
        }

        /// <summary>
        /// Async void, so callers cannot await it or see its errors; every exception is logged here
        /// instead.
        /// </summary>
        public async void Init(bool checkUsers = false, bool downloadEventLog = false)
        {
            if(controlFlujo != null && httpClient != null)
            {
                // Waits behind any process already running on this unit instead of starting a
                // second one.
                await semaphoreSlim.WaitAsync().ConfigureAwait(false);
                try
                {
                    // & on two bools evaluates both sides and gives the same result as &&. For
                    // example, Init(true) runs InitWithUsersCheck, Init(true, true) runs FullInit,
                    // and Init() runs SimpleInit.
                    if(checkUsers & downloadEventLog)
                        await controlFlujo.ExecuteProcess(Portero2NProcessType.FullInit, false).ConfigureAwait(false);
                    else if (checkUsers)
                        await controlFlujo.ExecuteProcess(Portero2NProcessType.InitWithUsersCheck, false).ConfigureAwait(false);
                    else if(downloadEventLog)
                        await controlFlujo.ExecuteProcess(Portero2NProcessType.InitWithEventDownload, false).ConfigureAwait(false);
                    else
                        await controlFlujo.ExecuteProcess(Portero2NProcessType.SimpleInit, false).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    // A cancelled process is logged as an error rather than propagated.
                    LogStatusData(FLogPortero2N.TipoMensaje.Error, 52700450, "Cancelado inicio de portero 2N");
                }
                catch (Exception ex)
                {
                    LogException(ex, 86197077);
                }
                finally
                {
                    // The service is told of the final state on every outcome, before the
                    // semaphore lets the next process in.
                    OnModify();
                    semaphoreSlim.Release();
                }
            }
        }

        /// <summary>
        /// Cancels the running process and frees the client once that process has ended; from then
        /// on controlFlujo and httpClient are null, so the process methods return without doing
        /// anything and the device calls throw HttpRequestException.
        /// </summary>
        public async void Stop()
        {
            controlFlujo.Dispose();
            await semaphoreSlim.WaitAsync().ConfigureAwait(false);
            controlFlujo = null;
            httpClientHandler.Dispose();
            httpClient.Dispose();
            httpClient = null;
            semaphoreSlim.Release();
        }

        public async Task<PingReply> EnviarPing()
        {
            // The Ping is disposed only after the reply arrives, because the await sits inside the
            // using block.
            using (Ping pingSender = new Ping())
                return await pingSender.SendPingAsync(IPAddress, MaxMiliSegundosRespuestaPING).ConfigureAwait(false);
        }

        /// <summary>
        /// Pushes this unit's current state to the service; it does nothing when the unit has no
        /// service.
        /// </summary>
        public void OnModify()
        {
            servicio_Porteros2N?.SetOrUpdateTerminal(this);
        }

        internal async void Reset()
        {
            if (controlFlujo != null)
            {
                await semaphoreSlim.WaitAsync().ConfigureAwait(false);
                try
                {
                    // When the Reset process returns false, waits 30 000 ms before the Init below.
                    // The semaphore stays held during the wait, so no other process starts.
                    if(!await controlFlujo.ExecuteProcess(Portero2NProcessType.Reset, false).ConfigureAwait(false))
                        await Task.Delay(30000).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogException(ex, 86197079);
                }
                finally
                {
                    // Released before Init because Init takes the same semaphore. Init is async
                    // void, so Reset returns without waiting for the SimpleInit it starts, and
                    // that Init runs even after an exception.
                    semaphoreSlim.Release();
                    Init();
                }
            }
        }

        internal async void DownloadDeviceLog()
        {
            if (controlFlujo != null)
            {
                await semaphoreSlim.WaitAsync().ConfigureAwait(false);
                try
                {
                    // A false result from the log download is followed by a 30 000 ms pause with
                    // the semaphore still held, then the Idle process runs. An exception skips
                    // both and is only logged.
                    if(!await controlFlujo.ExecuteProcess(Portero2NProcessType.GetDeviceLog, false).ConfigureAwait(false))
                        await Task.Delay(30000).ConfigureAwait(false);
                    await controlFlujo.ExecuteProcess(Portero2NProcessType.Idle, false).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogException(ex, 86197080);
                }
                finally
                {
                    semaphoreSlim.Release();
                }
            }
        }


        internal async void CheckUsersAccess()
        {
            if (controlFlujo != null)
            {
                await semaphoreSlim.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Same pattern as DownloadDeviceLog: a 30 s hold on a false result, then back
                    // to Idle.
                    if (!await controlFlujo.ExecuteProcess(Portero2NProcessType.CheckUserPermissions, false).ConfigureAwait(false))
                        await Task.Delay(30000).ConfigureAwait(false);
                    await controlFlujo.ExecuteProcess(Portero2NProcessType.Idle, false).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogException(ex, 86197081);
                }
                finally
                {
                    semaphoreSlim.Release();
                }
            }
        }

        /// <summary>
        /// Reruns SimpleInit as Init() does, but without the OnModify call in its finally block.
        /// </summary>
        internal async void CheckConnection()
        {
            if (controlFlujo != null)
            {
                try
                {
                    await semaphoreSlim.WaitAsync().ConfigureAwait(false);
                    await controlFlujo.ExecuteProcess(Portero2NProcessType.SimpleInit, false).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogException(ex, 86197082);
                }
                finally
                {
                    semaphoreSlim.Release();
                }
            }
        }

        internal async Task<string> GetSystemInfo()
        {
            if(httpClient != null)
            {
                // A non-2xx reply makes EnsureSuccessStatusCode throw HttpRequestException, which
                // CheckingConnectionStatus reports as IpAddressNot2N.
                var response = await httpClient.GetAsync("/api/system/info");
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            throw new HttpRequestException();
        }

        internal async Task<string> GetSystemConfig()
        {
            if (httpClient != null)
            {
                // Returns the unit's configuration as raw text; SendConfigToDevice writes to the
                // same path with PUT.
                var response = await httpClient.GetAsync("/api/config");
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            throw new HttpRequestException();
        }

        internal async Task DeleteAllUsers()
        {
            if(httpClient != null)
            {
                var users = await GetUserList().ConfigureAwait(false);
                HashSet<string> owners = new HashSet<string>();
                // Deletes per owner rather than per user. With owners A, A, B only two delete
                // requests are sent, because the set records each owner after its first delete.
                foreach (var user in users.Users)
                {
                    if (!owners.Contains(user.Owner))
                    {
                        await DeleteUsersByOwner(user.Owner).ConfigureAwait(false);
                        owners.Add(user.Owner);
                    }
                }
            }
            else
                throw new HttpRequestException();
        }

        internal async Task CreateUsers(UsersCreation2NDevicePackage usersCreation2N)
        {
            if (httpClient != null)
            {
                // Null properties are left out of the JSON body rather than sent as null.
                var jsonBody = new StringContent(JsonConvert.SerializeObject(usersCreation2N, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
                var response = await httpClient.PutAsync("/api/dir/create", jsonBody);
                response.EnsureSuccessStatusCode();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (StreamReader sr = new StreamReader(stream))
                using (JsonTextReader jsonreader = new JsonTextReader(sr))
                {
                    var serializer = JsonSerializer.CreateDefault();
                    // The reply is read straight from the stream. HTTP success is not enough: a
                    // body whose Success is false also throws HttpRequestException.
                    var result = serializer.Deserialize<Users2NDevicePackage>(jsonreader);
                    if (!result.Success)
                        throw new HttpRequestException();
                }
            }
            else
            {
                throw new HttpRequestException();
            }
        }

        private async Task DeleteUsersByOwner(string owner)
        {
            if(httpClient != null)
            {
                // JsonConvert.ToString quotes and escapes the value, so owner a"b becomes
                // {"owner":"a\"b"}. A null or whitespace-only owner is sent as an empty string.
                string cleanOwner = "{\"owner\":" + JsonConvert.ToString(string.IsNullOrWhiteSpace(owner) ? "": owner) + "}";
                var jsonBody = new StringContent(cleanOwner, Encoding.UTF8, "application/json");
                var response = await httpClient.PutAsync("/api/dir/delete", jsonBody);
                response.EnsureSuccessStatusCode();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (StreamReader sr = new StreamReader(stream))
                using (JsonTextReader jsonreader = new JsonTextReader(sr))
                {
                    var serializer = JsonSerializer.CreateDefault();
                    var result = serializer.Deserialize<Users2NDevicePackage>(jsonreader);
                    if (!result.Success)
                        throw new HttpRequestException();
                }
            }
            else
            {
                throw new HttpRequestException();
            }
        }

        private async Task<UsersResult> GetUserList()
        {
            if (httpClient != null)
            {
                // Asks only for the name, owner, uuid, card and access-point fields of each user;
                // DeleteAllUsers reads just the owner.
                var jsonBody = new StringContent("{\"fields\":[\"name\", \"owner\", \"uuid\", \"access.card\", \"access.accessPoints\"]}", Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync("/api/dir/query", jsonBody);
                response.EnsureSuccessStatusCode();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (StreamReader sr = new StreamReader(stream))
                using (JsonTextReader jsonreader = new JsonTextReader(sr))
                {
                    var serializer = JsonSerializer.CreateDefault();
                    var result = serializer.Deserialize<Users2NDevicePackage>(jsonreader);
                    // A body with Success false falls through to JsonException, unlike the create
                    // and delete calls, which throw HttpRequestException.
                    if (result.Success)
                        return result.Result;
                }
                throw new JsonException();
            }
            throw new HttpRequestException();
        }

        internal async  Task<List<DeviceEvent2N>> GetDeviceLog(CancellationToken cancellationToken)
        {
            if(httpClient != null)
            {
                // Subscribes to the four listed event types with duration 30 and include all, sent
                // as multipart form fields.
                var formdata = new MultipartFormDataContent
                {
                    { new StringContent("all"), "include"  },
                    { new StringContent("30"), "duration"  },
                    { new StringContent("UserAuthenticated,UserRejected,CardEntered,CodeEntered"), "filter"  }
                };
                var response = await httpClient.PostAsync("/api/log/subscribe", formdata);
                response.EnsureSuccessStatusCode();
                string id = null;
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (StreamReader sr = new StreamReader(stream))
                using (JsonTextReader jsonreader = new JsonTextReader(sr))
                {
                    // Only this parse observes cancellationToken; the HTTP requests themselves are
                    // not cancelled by it.
                    var j = await JObject.LoadAsync(jsonreader, cancellationToken);
                    var jsonID = j.SelectToken("result.id");
                    if (jsonID != null)
                        id = jsonID.ToString(Formatting.None);
                }
                if(id != null)
                {
                    response = await httpClient.GetAsync("/api/log/pull?id=" + id);
                    response.EnsureSuccessStatusCode();
                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (StreamReader sr = new StreamReader(stream))
                    using (JsonTextReader jsonreader = new JsonTextReader(sr))
                    {
                        var serializer = JsonSerializer.CreateDefault();
                        var result = serializer.Deserialize<DeviceEventLog>(jsonreader);
                        // Returns the events from the single pull made on this subscription.
                        return result.Result.Events;
                    }
                }
                // Reached when the subscribe reply has no result.id.
                throw new ArgumentNullException();
            }
            throw new HttpRequestException();
        }

        internal async Task<string> SendReset()
        {
            if(httpClient != null)
            {
                // Restarts the unit and returns the reply body; a non-2xx status throws
                // HttpRequestException.
                var response = await httpClient.GetAsync("/api/system/restart");
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            throw new HttpRequestException();
        }

        internal async Task<string> SendConfigToDevice(string config)
        {
            if (httpClient != null)
            {
                // The whole configuration text goes as one multipart part named blob-cfg.
                var formdata = new MultipartFormDataContent
                {
                    { new StringContent(config), "blob-cfg"  }
                };
                var response = await httpClient.PutAsync("/api/config", formdata).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            throw new HttpRequestException();
        }

        /// <summary>
        /// Async void: a missing client, an HTTP error or a reply without true is only logged,
        /// never returned to the caller.
        /// </summary>
        internal async void SendOpenDoor()
        {
            try
            {
                if (httpClient != null)
                {
                    // Triggers switch 1 on the unit.
                    var response = await httpClient.GetAsync("/api/switch/ctrl?switch=1&action=trigger").ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    string result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Any occurrence of the text true anywhere in the reply counts as success.
                    if (!result.Contains("true"))
                        throw new HttpRequestException();
                }
                else
                {
                    throw new HttpRequestException();
                }
            }
            catch (Exception ex)
            {
                LogException(ex, 86197078);
            }
        }

        /// <summary>
        /// Stamps the message with this unit's TerminalID and IPAddress before handing it to the
        /// service.
        /// </summary>
        public void LogStatusData(FLogPortero2N.TipoMensaje msgType, uint idMensaje, string texto)
        {
            LogData(msgType, idMensaje, TerminalID, IPAddress, texto);
        }

        public void LogData(FLogPortero2N.TipoMensaje tipo, uint idMensaje, int idTerminal, string direccionIP, string texto)
        {
            // Does nothing when the unit has no service.
            servicio_Porteros2N?.LogData(tipo, idMensaje, idTerminal, direccionIP, texto);
        }

        public void LogException(Exception e, uint idMensaje)
        {
            servicio_Porteros2N.LogException(e, TerminalID, IPAddress, idMensaje);
        }
    }
}
