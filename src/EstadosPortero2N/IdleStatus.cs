/*
 * Idle state that clears the device's comment text and succeeds at once, with no device I/O.
 */
using Servicio_Porteros2N.Properties;
using System.Threading;
using System.Threading.Tasks;

namespace Servicio_Porteros2N.EstadosPortero2N
{
	public class IdleStatus : GenericStatus2NDevice
	{
		public override string InitialStatusDescription => Resource.EstadoReposo;

		protected override Task<bool> Process(CancellationToken token)
		{
			portero2N!.Comentarios = "";
			return Task.FromResult(true);
		}
	}
}
