namespace Servicio_Porteros2N.EstadosPortero2N
{
    using System;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using BD;
    using Servicio_Porteros2N.View;
    using PAComun;
    using PAComun.Zonas;
    using Resource = Properties.Resource;

    /// <summary>
    /// Represents the 2N device's status of checking the access credentials.
    /// </summary>
    public class CredentialCheckingStatus : GenericStatus2NDevice
    {
        /// <summary>
        /// Gets the description to be displayed when entering this status.
        /// </summary>
        public override string InitialStatusDescription => Resource.EstadoComprobandoCredenciales;

        /// <summary>
        /// Code for this status' work.
        /// </summary>
        /// <param name="token">Token for eventually cancelling this work.</param>
        /// <returns>True if this work has to be stopped and false otherwise.</returns>
        protected override async Task<bool> Process(CancellationToken token)
        {
            try
            {
                if (!token.IsCancellationRequested)
                {
                    // Only the success of the call matters here; the configuration it returns is
                    // not used.
                    await this.portero2N.GetSystemConfig();

                    portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 157290514u, Resource.CredencialesOK);
                    return true;
                }

                return false;
            }
            catch (HttpRequestException)
            {
                this.CurrentStatusDescription = Resource.CredencialesInvalidas;
                portero2N?.OnModify();
                portero2N?.LogStatusData(FLogPortero2N.TipoMensaje.Error, 1193319u, Resource.CredencialesInvalidas);
                return false;
            }
            catch (Exception e)
            {
                this.CurrentStatusDescription = Resource.UndefinedError;
                portero2N?.OnModify();
                portero2N?.LogException(e, 153692467u);
                return false;
            }
        }
    }
}
