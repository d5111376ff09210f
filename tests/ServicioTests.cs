/*
 * Drives a running intercom service through a shared Entorno fixture. Each test sends an event,
 * waits with Esperar for an intercom state or for a request in the log that Peticiones keeps per
 * address, and then checks the result: the uploaded configuration, the user list, database rows,
 * an outgoing event or a window. Since all tests in a class share one fixture, most tests first
 * store the request count for an address and then look only at requests made after it. ListaTests
 * changes the loaded data with CargarDatos before each reload. TimerTests uses a fixture with
 * short periods to check which periodic job runs on which minute tick.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using BD;
using ComponentFactory.Krypton.Toolkit;
using PAComun.Clases;
using PAComun.Clases.Areas.Servicios.Servicio_Porteros2N.ConfiguracionServicios;
using Servicio_Porteros2N.Eventos;
using Servicio_Porteros2N.Model.Eventos;
using Servicio_Porteros2N.Properties;
using Servicio_Porteros2N.View;
using Vlc.DotNet.Forms;
using Xunit;
using static Servicio_Porteros2N.Tests.Entorno;

namespace Servicio_Porteros2N.Tests
{
    /// <summary>The jobs of the started service, one test a job.</summary>
    public class ServicioTests : IClassFixture<Entorno>
    {
        /// <summary>
        /// xUnit makes one Entorno for the whole class, so each test sees what earlier tests left
        /// behind, such as requests already made and the states already reached.
        /// </summary>
        private readonly Entorno entorno;

        public ServicioTests(Entorno entorno) { this.entorno = entorno; }

        [Fact]
        public void Arranque_ListaLosPorterosYLosLlevaAReposoOAlError()
        {
            // The grid is read through EnUI because its rows belong to the UI thread; the first
            // cell of each row holds the intercom ID, in the order 11 to 15.
            Assert.Equal(new object[] { 11, 12, 13, 14, 15 }, EnUI(() => entorno.Ventana.ListaPorteros.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value).ToArray()));
            // Start-up runs in the background, so each state is polled: 11 reaches rest, 13
            // answers as a device that is not a 2N, and 12 refuses the credentials.
            Esperar(() => entorno.Estado(11) == Resource.EstadoReposo);
            Esperar(() => entorno.Estado(13) == Resource.IpAddressNot2N);
            Esperar(() => entorno.Estado(12) == Resource.CredencialesInvalidas);
        }

        [Fact]
        public void Configuracion_SeSubeUnaVezConLosValoresDelServicio()
        {
            XDocument cfg = Portero("127.0.0.2").Configuracion;
            // XPathSelectElement returns null when no element matches, so a missing path makes
            // .Value throw rather than return an empty string.
            string Valor(string xpath) => cfg.XPathSelectElement("DeviceDatabase/" + xpath).Value;
            Assert.Equal("0", Valor("DoorControl/Door/Switch"));
            Assert.Equal("4", Valor("Switches/Switch[@At='0']/SwitchOnDuration"));
            // The automation script points at the service's own listener on port 9696, the same
            // endpoint that the Llamada test posts to.
            Assert.Contains("\"uri\":\"http://127.0.0.1:9696/\"", Valor("Automation/Group[@At=0]/Source"));
            // par4 carries the terminal ID 11 that this intercom has in the service.
            Assert.Contains("\"par4\":\"11\"", Valor("Automation/Group[@At=0]/Source"));
            // The expected values are compared in the order of the RtspServer paths, so "3" is the
            // Resolution and "4" the Bitrate.
            Assert.Equal(new[] { "1", "1", "1", "1", "1", "3", "4" }, new[] { "Enabled", "AnonymousAccess", "Audio/Enabled", "Video/Enabled", "Video/mpeg4/Framerate", "Video/mpeg4/Resolution", "Video/mpeg4/Bitrate" }.Select(x => Valor("RtspServer/" + x)));

            // Only requests after this offset count, which leaves out the upload made at start-up.
            int desde = Peticiones("127.0.0.2").Count;
            entorno.Enviar(new PGEvento_Timer1m());
            Esperar(() => Peticiones("127.0.0.2", desde).Count(p => p == "GET /api/config") == 2 && entorno.Estado(11) == Resource.EstadoReposo);
            Assert.DoesNotContain("PUT /api/config", Peticiones("127.0.0.2", desde));
        }

        [Fact]
        public void Usuarios_ConTarjetaYPerfilSemanalSeEnvianSoloSiCambian()
        {
            // Users are keyed by their name, which has the form ID_first name,surname.
            var usuarios = Portero("127.0.0.2").Usuarios.ToDictionary(u => (string)u["name"]);
            Assert.Equal(new[] { "1_Ana,Ruiz", "2_Luis,Gil" }, usuarios.Keys.OrderBy(n => n));
            Assert.Equal("AA01", (string)usuarios["1_Ana,Ruiz"].SelectToken("access.card[0]"));
            Assert.Equal("BB02", (string)usuarios["2_Luis,Gil"].SelectToken("access.card[0]"));
            // Each user's profile covers days 0 to 6 from 00:00 to the end time. Ana's ends at
            // 24:00 and Luis's at 00:01, so Ana's expected string is
            // "D=0@00:00-24:00;…;D=6@00:00-24:00". Entries are split on ';' and sorted so that the
            // order the service sends them in doesn't matter, and Repeat(…, 2) expects the same
            // profile on both access points.
            foreach (var (nombre, fin) in new[] { ("1_Ana,Ruiz", "24:00"), ("2_Luis,Gil", "00:01") })
                Assert.Equal(Enumerable.Repeat(string.Join(";", Enumerable.Range(0, 7).Select(d => "D=" + d + "@00:00-" + fin)), 2),
                    usuarios[nombre].SelectTokens("access.accessPoints[*].profiles").Select(p => string.Join(";", ((string)p).Split(';').OrderBy(x => x))));

            int desde = Peticiones("127.0.0.2").Count;
            // A forced user check with unchanged data must send no PUT to /api/dir.
            entorno.EnviarYEsperar(Evento2N.TipoAccion.CheckUsuariosPermitidos, 11, "127.0.0.2");
            Assert.DoesNotContain(Peticiones("127.0.0.2", desde), p => p.StartsWith("PUT /api/dir"));
        }

        [Fact]
        public void Eventos_TarjetasPresentadasSonAccesosYLocalizaciones()
        {
            Portero("127.0.0.2").PresentarTarjeta("AA01");
            Portero("127.0.0.2").PresentarTarjeta("BB02");
            // The Log action downloads the two card events just presented.
            entorno.EnviarYEsperar(Evento2N.TipoAccion.Log, 11, "127.0.0.2");
            using (var db = new BDDataContext())
            {
                var accesos = db.ACC_Accesos.Where(a => a.IDRecurso == 11 && a.IDTipoIdentificacion == 1).ToList();
                Assert.Contains(accesos, a => a.IDPersona == 1 && a.Codigo == "AA01" && a.IDTipoEstado == 1 && a.Permitido == true);
                // Luis's profile only covers 00:00 to 00:01, so his card is allowed only if the
                // test runs in the first minute of the day. The expected state is 1 when it is
                // allowed and 3 when it is not.
                bool luisPuede = DateTime.Now.TimeOfDay < TimeSpan.FromMinutes(1);
                Assert.Contains(accesos, a => a.IDPersona == 2 && a.Codigo == "BB02" && a.IDTipoEstado == (luisPuede ? 1 : 3) && a.Permitido == luisPuede);
                // Ana's allowed access also creates a localisation row in zone 2, plan 1, at (120,
                // 60).
                Assert.Contains(db.LOC_Localizacions, l => l.IDPersonaLocalizada == 1 && l.IDZona == 2 && l.IDZonaPlano == 1 && l.X == 120 && l.Y == 60);
                int filas = db.ACC_Accesos.Count() + db.LOC_Localizacions.Count();

                // A second download of the same log must add no rows to either table, so events
                // that are already stored are not recorded again.
                entorno.EnviarYEsperar(Evento2N.TipoAccion.Log, 11, "127.0.0.2");
                Assert.Equal(filas, db.ACC_Accesos.Count() + db.LOC_Localizacions.Count());
            }
        }

        [Fact]
        public void Reset_ReiniciaElPorteroYLoVuelveAIniciar()
        {
            int desde = Peticiones("127.0.0.5").Count;
            entorno.Enviar(new Evento2N { Accion = Evento2N.TipoAccion.Reset, IdTerminales = { 14 } });
            Esperar(() => entorno.Estado(14) == Resource.WaitingForReset);
            // The restart request is the first one sent after the offset.
            Assert.Equal("GET /api/system/restart", Peticiones("127.0.0.5", desde)[0]);
            // After the restart the intercom is initialised again, with two info requests, and is
            // back at rest. The longer limit of 60 allows for the reset wait.
            Esperar(() => Peticiones("127.0.0.5", desde).Count(p => p == "GET /api/system/info") == 2 && entorno.Estado(14) == Resource.EstadoReposo, 60);
        }

        [Fact]
        public void Abrir_DisparaElInterruptor1()
        {
            int desde = Peticiones("127.0.0.2").Count;
            entorno.Enviar(new Evento2N { Accion = Evento2N.TipoAccion.Open, IdTerminales = { 11 } });
            Esperar(() => Peticiones("127.0.0.2", desde).Contains("GET /api/switch/ctrl?switch=1&action=trigger"));

            // 12 refuses the credentials: the failure goes to its log and the service goes on.
            FLogPortero2N log = entorno.AbrirDesdeMenu<FLogPortero2N>(12, 0);
            // The log window was opened before this event so that the error is listed in it;
            // column 3 holds the message text.
            entorno.Enviar(new Evento2N { Accion = Evento2N.TipoAccion.Open, IdTerminales = { 12 } });
            Esperar(() => EnUI(() => log.ListaMensajes.Rows.Cast<DataGridViewRow>().Any(r => Equals(r.Cells[3].Value, "Error inesperado"))));
            // The window is closed so that it doesn't stay open for the other tests that share the
            // fixture.
            EnUI(log.Close);
        }

        [Fact]
        public async Task Llamada_ElPosteoDeUnTerminalConocidoEnviaEventoLlamada2N()
        {
            // Both posts must get a success status, even the one for terminal 99, which the
            // service doesn't know.
            using (var cliente = new HttpClient())
            {
                (await cliente.PostAsync("http://127.0.0.1:9696/", new StringContent("{\"terminalID\":\"99\"}", Encoding.UTF8))).EnsureSuccessStatusCode();
                (await cliente.PostAsync("http://127.0.0.1:9696/", new StringContent("{\"terminalID\":\"11\"}", Encoding.UTF8))).EnsureSuccessStatusCode();
            }
            // Enviados is read under its lock while it is polled.
            Esperar(() => { lock (entorno.Enviados) return entorno.Enviados.OfType<EventoLlamada2N>().Any(); });
            // Only the known terminal 11 yields an EventoLlamada2N; the post for 99 yields none.
            Assert.Equal(new[] { 11 }, entorno.Enviados.OfType<EventoLlamada2N>().Select(e => e.portero));
        }

        [Fact]
        public void Ventana_FilasYLogPorDireccion()
        {
            DataGridViewRow fila = entorno.Fila(11);
            // The first five cells of a row are the ID, name, IP, MAC and state.
            Assert.Equal(new object[] { 11, "Portero 11", "127.0.0.2", "7C:1E:B3:00:00:11", Resource.EstadoReposo }, EnUI(() => fila.Cells.Cast<DataGridViewCell>().Take(5).Select(c => c.Value).ToArray()));
            FLogPortero2N log = entorno.AbrirDesdeMenu<FLogPortero2N>(11, 0);
            entorno.Servicio.LogData(FLogPortero2N.TipoMensaje.Informacion, 1, 13, "127.0.0.9", "de otro portero");
            entorno.Servicio.LogData(FLogPortero2N.TipoMensaje.Informacion, 2, 11, "127.0.0.2", "de este portero");
            Assert.Equal(new object[] { "de este portero" }, EnUI(() => log.ListaMensajes.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[3].Value).ToArray()));
            EnUI(log.Close);
        }

        [Fact]
        public void Video_MuestraElPorteroReproduceSuStreamYAbre()
        {
            // Menu entry 2 on row 11 opens the video window.
            Form video = entorno.AbrirDesdeMenu<FVideo_Portero2N>(11, 2);
            // The label named LabelNombre shows the IP and the one named LabelIP shows the MAC.
            Assert.Equal(new[] { "Direccion IP: 127.0.0.2", "Direccion MAC: 7C:1E:B3:00:00:11" }, EnUI(() => new[] { "LabelNombre", "LabelIP" }.Select(n => video.Controls.Find(n, true)[0].Text).ToArray()));
            // The VLC control's Text holds the intercom's RTSP URL on port 554.
            Assert.Equal("rtsp://127.0.0.2:554/mpeg4_stream", EnUI(() => video.Controls.OfType<VlcControl>().Single().Text));

            int desde = Peticiones("127.0.0.2").Count;
            // The accept button opens the door in the same way as the Open action, by triggering
            // switch 1.
            EnUI(() => ((KryptonButton)video.Controls.Find("_BAceptar", true)[0]).PerformClick());
            Esperar(() => Peticiones("127.0.0.2", desde).Contains("GET /api/switch/ctrl?switch=1&action=trigger"));
            EnUI(() => ((KryptonButton)video.Controls.Find("_BCancelar1", true)[0]).PerformClick());
            // Cancel closes the window, and it ends up disposed.
            Assert.True(EnUI(() => video.IsDisposed));
        }
    }

    public class ListaTests : IClassFixture<Entorno>
    {
        private readonly Entorno entorno;

        public ListaTests(Entorno entorno) { this.entorno = entorno; }

        /// <summary>
        /// Changes the name of resource 11 in the loaded data; First throws if that resource is
        /// missing.
        /// </summary>
        private static void Renombrar(string nombre) => CargarDatos(d => d.Descendants("REC_Recurso").First(r => r.Element("ID").Value == "11").Element("Nombre").Value = nombre);

        /// <summary>Sends the event and waits until intercom 11, under that name, has initialised again (its last step downloads the log).</summary>
        private void EnviarYEsperarInicio(PGNucleo.PGEvento evento, string nombre)
        {
            int desde = Peticiones("127.0.0.2").Count;
            entorno.Enviar(evento);
            // Intercom 15 may be either absent or at rest, because the test below removes it from
            // the data partway through.
            Esperar(() => EnUI(() => entorno.Fila(11)?.Cells[1].Value as string) == nombre && Peticiones("127.0.0.2", desde).Any(p => p.StartsWith("GET /api/log/pull"))
                && entorno.Estado(11) == Resource.EstadoReposo && (entorno.Fila(15) == null || entorno.Estado(15) == Resource.EstadoReposo));
        }

        [Fact]
        public void Lista_ActualizarRecargaUnoYRefrescarQuitaLosQueSalen()
        {
            Renombrar("Portero A");
            EnviarYEsperarInicio(new Evento2N { Accion = Evento2N.TipoAccion.ActualizarLista, IdTerminales = { 11 } }, "Portero A");
            Renombrar("Portero B");
            // Type -700 is the resource type of the intercoms in the data, and this event reloads
            // 11 the same way ActualizarLista does.
            EnviarYEsperarInicio(new PAEvento_RecursoModificado { IDTipoRecurso = -700, IDRecurso = 11 }, "Portero B");

            CargarDatos(d => d.Descendants("REC_Recurso").First(r => r.Element("ID").Value == "15").Remove());
            // Refrescar reloads the whole list, so resource 15, now deleted, loses its row.
            EnviarYEsperarInicio(new Evento2N { Accion = Evento2N.TipoAccion.Refrescar }, "Portero 11");
            Assert.Null(entorno.Fila(15));

            // A new intercom with no address yet: its reload fails, and the next reload still runs.
            CargarDatos(d => d.Root.Element("Recursos").Add(XElement.Parse("<REC_Recurso><ID>16</ID><IDTipoRecurso>-700</IDTipoRecurso><Nombre>Portero 16</Nombre></REC_Recurso>")));
            // This reload is not awaited; the next call shows that the following reload still
            // runs.
            entorno.Enviar(new Evento2N { Accion = Evento2N.TipoAccion.ActualizarLista, IdTerminales = { 16 } });
            EnviarYEsperarInicio(new Evento2N { Accion = Evento2N.TipoAccion.ActualizarLista, IdTerminales = { 11 } }, "Portero 11");
        }
    }

    public class EntornoTimer : Entorno
    {
        /// <summary>
        /// These periods are counted in minute ticks: users are checked every 2 ticks and device
        /// events every 3, and 100 keeps the connection check out of the test.
        /// </summary>
        public EntornoTimer() : base(new Cfg_Servicio_Porteros2N { ComprobarUsuariosPermitidosPeriodicamente = 2, DescargarEventosDispositivoPeriodicamente = 3, ComprobarConexionPeriodicamente = 100 })
        {
        }
    }

    /// <summary>
    /// Uses its own fixture, so the short periods from EntornoTimer apply only to this class.
    /// </summary>
    public class TimerTests : IClassFixture<EntornoTimer>
    {
        private readonly Entorno entorno;

        public TimerTests(EntornoTimer entorno) { this.entorno = entorno; }

        [Fact]
        public void Timer_CadaTareaEnSuPeriodo()
        {
            int desde = Peticiones("127.0.0.2").Count;
            entorno.Enviar(new PGEvento_Timer1m());
            entorno.Enviar(new PGEvento_Timer1m());
            Esperar(() => Peticiones("127.0.0.2", desde).Contains("POST /api/dir/query"));
            Assert.DoesNotContain("POST /api/log/subscribe", Peticiones("127.0.0.2", desde));
            entorno.Enviar(new PGEvento_Timer1m());
            // The third tick starts the event download with a log subscription, and the intercom
            // ends at rest.
            Esperar(() => Peticiones("127.0.0.2", desde).Contains("POST /api/log/subscribe") && entorno.Estado(11) == Resource.EstadoReposo);
        }
    }
}
