/*
 * Connection-check state for a 2N unit. Process pings the unit, then asks it for system info, and
 * returns true only when both succeed. Each failure sets a status description, notifies the
 * service through OnModify and logs it. Cancellation just returns false.
 */
using Newtonsoft.Json;
using Servicio_Porteros2N.View;
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Servicio_Porteros2N.Properties;

namespace Servicio_Porteros2N.EstadosPortero2N
{
    public class CheckingConnectionStatus : GenericStatus2NDevice
    {
        public override string InitialStatusDescription => Resource.Pinging;

        protected override async Task<bool> Process(CancellationToken token)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                // The ping timeout is the unit's MaxMiliSegundosRespuestaPING, so a slow reply
                // arrives as a non-Success status and is reported as unreachable.
                PingReply pingResult = await portero2N.EnviarPing().ConfigureAwait(false);
                if (pingResult.Status == IPStatus.Success)
                {
                    token.ThrowIfCancellationRequested();
                    // Answering the ping is not enough. The system-info call must also succeed, or
                    // its HttpRequestException lands in the handler below.
                    await portero2N.GetSystemInfo().ConfigureAwait(false);
                    portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 19087651, Resource.EstablishedConnection);
                    return true;
                }
                else
                {
                    CurrentStatusDescription = Resource.Unreachable;
                    portero2N?.OnModify();
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException and also ends
                // here, with the status description left unchanged.
                return false;
            }
            catch (HttpRequestException)
            {
                CurrentStatusDescription = Resource.IpAddressNot2N;
                portero2N.OnModify();
                portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Error, 19087683, Resource.IpAddressNot2N);
                return false;
            }
            catch (Exception e)
            {
                CurrentStatusDescription = Resource.UndefinedError;
                portero2N.OnModify();
                portero2N.LogException(e, 161062290);
                return false;
            }
        }
    }
}
