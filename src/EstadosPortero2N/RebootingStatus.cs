/*
 * Asks the device to reset, and on acceptance waits a fixed 30 seconds before reporting success; a
 * refused reset, a failed HTTP request or another exception reports failure with a matching
 * description. In the Reset flow it runs before the connection and credential checks.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Servicio_Porteros2N.Properties;
using Servicio_Porteros2N.View;

namespace Servicio_Porteros2N.EstadosPortero2N
{
	public class RebootingStatus : GenericStatus2NDevice
	{
		public override string InitialStatusDescription => Resource.EstadoReset;

		protected override async Task<bool> Process(CancellationToken token)
		{
			try
			{
				token.ThrowIfCancellationRequested();
				portero2N!.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 118559013u, Resource.EstadoReset);
				// Reset device.
				String result = await portero2N.SendReset().ConfigureAwait(false); 
				if (result.Contains("true"))
				{
					CurrentStatusDescription = Resource.WaitingForReset;
					portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 118559014u, Resource.WaitingForReset);
					portero2N.OnModify();
					// Wait 30s for reset finish.
					await Task.Delay(30000);
					// The delay above takes no token, so a cancellation during the wait does not
					// shorten it.
					return true;
				}
				else
				{
					CurrentStatusDescription = Resource.ResetFailed;
					portero2N!.OnModify();
					portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Error, 118559017u, Resource.ResetFailed);
					return false;
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation returns false and leaves the current description unchanged.
				return false;
			}
			catch (HttpRequestException)
			{
				CurrentStatusDescription = Resource.ResetFailed;
				portero2N!.OnModify();
				portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Error, 118559024u, Resource.ResetFailed);
				return false;
			}
			catch (Exception e)
			{
				CurrentStatusDescription = Resource.UndefinedError;
				portero2N?.OnModify();
				portero2N?.LogException(e, 118559120u);
				return false;
			}
		}
	}
}
