/*
 * Base of the per-device states: each holds the Portero2N it acts on and a description, and
 * StatusFlowManager chains SetContext once, then SetActive and Execute for every run.
 */
using Servicio_Porteros2N.Model;
using Servicio_Porteros2N.Properties;
using Servicio_Porteros2N.View;
using System;
using System.Drawing;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.XPath;

namespace Servicio_Porteros2N.EstadosPortero2N
{
	public abstract class GenericStatus2NDevice
	{
		protected Portero2N? portero2N;
		protected Color BackColor = Color.FromArgb(255, 255, 255);
		public abstract string InitialStatusDescription { get; }
		abstract protected Task<bool> Process(CancellationToken token);
		public string? CurrentStatusDescription { get; set; }
		public DateTime? LastStatusActivatedDatetime { get; set; }

		public GenericStatus2NDevice SetContext(Portero2N portero2N)
		{
			this.portero2N = portero2N;
			return this;
		}

		public GenericStatus2NDevice SetActive()
		{
			CurrentStatusDescription = InitialStatusDescription;
			LastStatusActivatedDatetime = DateTime.Now;
			return this;
		}

		public Task<bool> Execute(CancellationToken token)
		{
			// SetContext must come first, because the context is dereferenced here; the state
			// registers itself as active and notifies before Process starts.
			portero2N!.EstadoActivo = this;
			portero2N?.OnModify();
			return Process(token);
		}
	}
}
