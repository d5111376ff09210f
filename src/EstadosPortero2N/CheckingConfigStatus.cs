/*
 * Downloads the device's configuration XML, forces a fixed set of values into it (the door switch
 * and its on-duration, a key-press automation that posts to the service, and RTSP server
 * settings), and uploads the whole document only when some value differed. The anyChange flag
 * gathers every edit so a single upload covers them all, while error records a caught exception
 * for the final return. Each stage sets CurrentStatusDescription, calls OnModify and logs under
 * its own numeric id. StatusFlowManager runs this as state 4, twice in a row for CheckConfig, so
 * the second pass re-reads what the device kept.
 */
using Servicio_Porteros2N.Properties;
using Servicio_Porteros2N.View;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Servicio_Porteros2N.EstadosPortero2N
{
	public class CheckingConfigStatus : GenericStatus2NDevice
	{
		public override string InitialStatusDescription => Resource.DownloadingConfig;

		// Process is restarted if fails.
		protected override async Task<bool> Process(CancellationToken token)
		{
			token.ThrowIfCancellationRequested();
			portero2N!.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 101786129u, Resource.DownloadingConfig);
			// Get current config.
			String result = await portero2N!.GetSystemConfig().ConfigureAwait(false);

			// Parsing sits outside the try, so malformed XML, like a failed download or an early
			// cancellation above, propagates to the caller instead of setting a status.
			XDocument doc = XDocument.Parse(result);

			// To know if antoher version of config must be sent.
			bool error = false;
			bool anyChange = false;

			try
			{
				CurrentStatusDescription = Resource.CheckingConfig; portero2N.OnModify();

				portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 101786130u, Resource.CheckingConfig);

				// OPEN DOOR TIME.
				if (portero2N.OpenDoorTime != -1)
				{
					// With OpenDoorTime at -1 both door values are left untouched; a missing node
					// here makes .Value throw and ends in the NullReferenceException handler.
					XElement doorInfo = doc.XPathSelectElement("DeviceDatabase/DoorControl/Door/Switch");

					if (doorInfo.Value != "0")
					{
						doorInfo.Value = "0";
						anyChange = true;
					}

					XElement doorSwitchDuration = doc.XPathSelectElement("DeviceDatabase/Switches/Switch[@At='0']/SwitchOnDuration");
					// Compared as text: an OpenDoorTime of 5 matches only a stored "5", and the
					// value is written to the switch whose At attribute is 0.
					if (doorSwitchDuration.Value != portero2N.OpenDoorTime.ToString())
					{
						doorSwitchDuration.Value = portero2N.OpenDoorTime.ToString();
						anyChange = true;
					}
				}

				// AUTOMATION: Notify the service with an HTTP request when a key is pressed.
				string KeyPressed = $"{{\"title\":\"test\",\"source\":[{{\"id\":\"node2\",\"model\":\"keypressed\",\"in\":{{\"ikey\":\"%1\",\"tones\":true}},\"pos\":[164,288]}},{{\"id\":\"node1\",\"model\":\"sendhttprequest\",\"in\":{{\"event\":{{\"id\":\"node2\",\"pin\":\"event\"}},\"uri\":\"{portero2N.GetServiceAutomationURL()}\",\"user\":\"\",\"pass\":\"\",\"method\":\"POST\",\"type\":\"text/plain\",\"text\":{{\"id\":\"node4\",\"pin\":\"out\"}}}},\"pos\":[867,257]}},{{\"id\":\"node4\",\"model\":\"formatter\",\"in\":{{\"fmt\":\"{{2}}\\\"card\\\" : \\\"{{1}}\\\", \\\"terminalID\\\":\\\"{{4}}\\\"{{3}} \",\"par1\":{{\"id\":\"node2\",\"pin\":\"okey\"}},\"par2\":\"{{\",\"par3\":\"}}\",\"par4\":\"{portero2N.TerminalID}\",\"par5\":\"\"}},\"pos\":[526,593]}}]}}";
				// Compared as one exact string, and since it embeds GetServiceAutomationURL() and
				// TerminalID, a change in either rewrites the source of automation group 0.
				XElement automationSource = doc.XPathSelectElement("DeviceDatabase/Automation/Group[@At=0]/Source");
				if (automationSource.Value != KeyPressed)
				{
					automationSource.Value = KeyPressed;
					anyChange = true;
				}

				// RTSP SERVER
				XElement rtspServer = doc.XPathSelectElement("DeviceDatabase/RtspServer");

				// Each RTSP child is optional and skipped when absent, except Video itself: if it
				// is missing, the calls on video throw NullReferenceException.
				if (rtspServer != null)
				{
					XElement anonAccess = rtspServer.XPathSelectElement("AnonymousAccess");
					if (anonAccess != null && anonAccess.Value != "1")
					{
						anonAccess.Value = "1";
						anyChange = true;
					}

					XElement audio = rtspServer.XPathSelectElement("Audio/Enabled");
					if (audio != null && audio.Value != "1")
					{
						audio.Value = "1";
						anyChange = true;
					}

					XElement video = rtspServer.XPathSelectElement("Video");
					XElement videoEnabled = video.XPathSelectElement("Enabled");
					if (videoEnabled != null && videoEnabled.Value != "1")
					{
						videoEnabled.Value = "1";
						anyChange = true;
					}

					XElement mpeg4Framerate = video.XPathSelectElement("mpeg4/Framerate");
					if (mpeg4Framerate != null && mpeg4Framerate.Value != "1")
					{
						mpeg4Framerate.Value = "1";
						anyChange = true;
					}

					XElement mpeg4Resolution = video.XPathSelectElement("mpeg4/Resolution");
					if (mpeg4Resolution != null && mpeg4Resolution.Value != "3")
					{
						mpeg4Resolution.Value = "3";
						anyChange = true;
					}

					XElement mpeg4Bitrate = video.XPathSelectElement("mpeg4/Bitrate");
					if (mpeg4Bitrate != null && mpeg4Bitrate.Value != "4")
					{
						mpeg4Bitrate.Value = "4";
						anyChange = true;
					}

					XElement enabled = rtspServer.XPathSelectElement("Enabled");
					if (enabled != null && enabled.Value != "1")
					{
						enabled.Value = "1";
						anyChange = true;
					}
				}

				// One upload sends the full edited document, carrying every change made above.
				if (anyChange)
				{
					CurrentStatusDescription = Resource.SendingNewConfig; portero2N!.OnModify();
					portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 101786131u, Resource.ConfigMissmatchFound);
					portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 101786132u, Resource.SendingNewConfig);

					token.ThrowIfCancellationRequested();
					result = await portero2N!.SendConfigToDevice(doc.ToString()).ConfigureAwait(false);
					// Any response containing "true" counts as accepted; other text reports
					// failure, which the flow manager retries when keepTrying is set.
					if (result.Contains("true"))
					{
						portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 101786137u, Resource.ConfigModificationOK);
						CurrentStatusDescription = Resource.ConfigModificationOK;
						portero2N?.OnModify();
						return true;
					}
					else
					{
						portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 101786144u, Resource.ConfigModificationError);
						CurrentStatusDescription = Resource.ConfigModificationError;
						portero2N?.OnModify();
						return false;
					}
				}
				else
				{
					portero2N.LogStatusData(FLogPortero2N.TipoMensaje.Informacion, 101786133u, Resource.ConfigMissmatchNotFound);
				}

				// Reached when nothing differed, so a matching configuration also counts as
				// success.
				return true;
			}
			catch (OperationCanceledException)
			{
				// Cancellation returns false without an error description; the finally block still
				// notifies.
				return false;
			}
			catch (NullReferenceException ne)
			{
				CurrentStatusDescription = Resource.CantModifyConfig;
				portero2N!.LogException(ne, 101786134u);
				error = true;
			}
			catch (HttpRequestException he)
			{
				CurrentStatusDescription = Resource.CantModifyConfig;
				portero2N!.LogException(he, 101786135u);
				error = true;
			}
			catch (Exception e)
			{
				CurrentStatusDescription = Resource.UndefinedError;
				portero2N!.LogException(e, 101786136u);
				error = true;
			}
			finally {
				// Runs on every exit from the try, including the returns inside it, so listeners
				// see the last description that was set.
				portero2N!.OnModify();
			}

			// After a caught exception this reports failure, as every other state does.
			return !error;
		}
	}
}
