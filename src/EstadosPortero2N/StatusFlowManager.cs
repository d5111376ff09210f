using Servicio_Porteros2N.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Servicio_Porteros2N.EstadosPortero2N
{
	public enum Portero2NProcessType
	{
		CheckIP,
		CheckCredentials,
		ChangeConfig,
		Idle,
		Reset,
		CheckConfig,
		GetDeviceLog,
		CheckUserPermissions,
		SimpleInit,
		InitWithUsersCheck,
		InitWithEventDownload,
		FullInit
	}

	public class StatusFlowManager : IDisposable
	{
		/// <summary>
		/// Allows one process at a time; a new request waits for the running one to finish or be
		/// cancelled.
		/// </summary>
		private readonly SemaphoreSlim semaphoreSlim = new(1, 1);
		/// <summary>
		/// Keys are step ids used by the flow lists below; each step instance is reused across
		/// processes.
		/// </summary>
		private readonly Dictionary<int, GenericStatus2NDevice> status;

		/// <summary>
		/// This dictionary contains the flow to pass each process.
		/// The flows pair with the ids in status: 0 idle, 3 reboot, 4 config check, 5 device log,
		/// and so on.
		/// </summary>
		private readonly Dictionary<Portero2NProcessType, List<int>> statusFlowByProcess;
		private readonly Portero2N portero;
		private CancellationTokenSource? cts;
		private readonly Random rand;
		private bool disposed = false;

		public StatusFlowManager(Portero2N portero)
		{
			// Define the available status
			status = new Dictionary<int, GenericStatus2NDevice> {
				{ 0, new IdleStatus().SetContext(portero) },
				{ 1, new CheckingConnectionStatus().SetContext(portero) },
				{ 2, new CredentialCheckingStatus().SetContext(portero) },
				{ 3, new RebootingStatus().SetContext(portero) },
				{ 4, new CheckingConfigStatus().SetContext(portero) },
				{ 5, new GettingDeviceLogStatus().SetContext(portero) },
				{ 6, new CheckingUserAccessPermissions().SetContext(portero) },
			};

			// Define per-process flow
			statusFlowByProcess = new Dictionary<Portero2NProcessType, List<int>> {
				{ Portero2NProcessType.Idle, new List<int> {0} },
				{ Portero2NProcessType.CheckIP, new List<int> {1} },
				{ Portero2NProcessType.CheckCredentials, new List<int> {2} },
				{ Portero2NProcessType.Reset, new List<int> {3, 1, 2} },
				{ Portero2NProcessType.CheckConfig, new List<int> {4, 4} },
				{ Portero2NProcessType.GetDeviceLog, new List<int> {1, 2, 5} },
				{ Portero2NProcessType.CheckUserPermissions, new List<int> {6} },
				{ Portero2NProcessType.SimpleInit, new List<int> {1, 2, 4, 0} },
				{ Portero2NProcessType.InitWithUsersCheck, new List<int> {1, 2, 4, 6, 0} },
				{ Portero2NProcessType.InitWithEventDownload, new List<int> {1, 2, 4, 5, 0} },
				{ Portero2NProcessType.FullInit, new List<int> {1, 2, 4, 6, 5, 0} }
			};

			this.portero = portero;

			rand = new Random();
		}

		/// <summary>
		/// Stops process flow safely
		/// </summary>
		public void Dispose()
		{
			// Marks the manager so any later ExecuteProcess call returns false without running.
			disposed = true;
			if (cts != null) {
				cts.Cancel();
				cts = null;
			}
		}

		/// <summary>
		/// Last order this method is the only that advances/resets the process. This makes easier to cancel an active one
		/// and start other in a safe way.
		/// </summary>
		/// <param name="processType"></param>
		/// <param name="keepTrying"></param>
		/// <returns></returns>
		internal async Task<bool> ExecuteProcess(Portero2NProcessType processType, bool keepTrying = false)
		{
			bool executedOK = false;

			// If currently there are another process executing, cancel it.
			if (cts != null)
			{
				cts.Cancel();
				cts = null;
			}

			// Wait to prevent other method result in an mix error.
			await semaphoreSlim.WaitAsync();

			// For when the application is finishing but the thread are still alive.
			if (!disposed)
			{
                cts = new CancellationTokenSource();
                executedOK = await InternalProcessExecution(processType, keepTrying, cts.Token).ConfigureAwait(false);
                // Cleared so Dispose and later calls do not cancel a finished source.
                cts = null;
            }
				
			// Release semaphore.
			semaphoreSlim.Release();

			return executedOK;
		}

		/// <summary>
		/// Returns false for unknown or empty flows and on any exception, including cancellation.
		/// </summary>
		private async Task<bool> InternalProcessExecution(Portero2NProcessType processType, bool keepTrying, CancellationToken token)
		{
			int retryTime = -1;

			try
			{
				// Is there any status flow for the selected process?
				if (statusFlowByProcess.TryGetValue(processType, out var flow))
				{
					if (flow.Count > 0){

						// Set initial state
						var currentProcess = flow[0];
						var nextProcess = 1;

						// Execute process
						bool executedOK = await status[currentProcess].SetActive().Execute(token).ConfigureAwait(false);

						// Loop until execution finish correctly and is there more subprocess to execute.
						while (!token.IsCancellationRequested && (executedOK | keepTrying) && nextProcess < flow.Count)
						{
							if (executedOK)
							{
								currentProcess = flow[nextProcess++];
							} else
							{
								// Random delay between 1 and 20 s spreads out retries from many
								// devices; e.g. 7500 ms shown as a time 7.5 s from now.
								retryTime = rand.Next(1000, 20000);
								portero.Comentarios = $"{Properties.Resource.RetryProcessAt}: {DateTime.Now.AddMilliseconds(retryTime):HH:mm:ss}";
								portero.OnModify();
								// This delay does not observe the token, so a cancelled process
								// can still sleep up to 20 s before stopping.
								await Task.Delay(retryTime).ConfigureAwait(false);
							}
							executedOK = await status[currentProcess].SetActive().Execute(token).ConfigureAwait(false);
						}

						// Covers a failure of the last step, which the loop above exits on because
						// no steps remain.
						while (keepTrying && !executedOK && !token.IsCancellationRequested)
						{
							retryTime = rand.Next(1000, 20000);
							portero.Comentarios = $"{Properties.Resource.RetryProcessAt}: {DateTime.Now.AddMilliseconds(retryTime):HH:mm:ss}";
							portero.OnModify();
							await Task.Delay(retryTime).ConfigureAwait(false);
							executedOK = await status[currentProcess].SetActive().Execute(token).ConfigureAwait(false);
						}
						return executedOK;
					}
				} 
				return false;
			}
			catch
			{
				// Cancel operation.
				return false;
			}
			
		}
	}
}
