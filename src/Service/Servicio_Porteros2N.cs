/*
 * Runs a service that keeps one Portero2N object for each database resource of type -700, starting
 * each one with Init and stopping it with Stop, and shows that same set in the service window
 * through ViewControl_Portero2N. OnIniciar opens an EmbedIO HTTP listener on the machine's own IP
 * at port 9696. Its POST handler turns a terminalID in the request body into an EventoLlamada2N
 * sent to the server. OnProcesarEvento reacts to resource changes, 2N commands, visit updates and
 * a one-minute timer by rechecking user access, downloading device logs, rebuilding terminals or
 * testing connections. A single-slot semaphore serializes every rebuild of the porteros dictionary
 * and the shutdown.
 */
using BD;
using EmbedIO;
using EmbedIO.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PAComun.Clases;
using PAComun.Clases.Areas.Servicios.Servicio_Porteros2N.ConfiguracionServicios;
using PAComun.Clases.ModuloGestionVisitas;
using PGNucleo;
using Servicio_Porteros2N.Eventos;
using Servicio_Porteros2N.Model;
using Servicio_Porteros2N.Model.Eventos;
using Servicio_Porteros2N.View;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Servicio_Porteros2N.Service
{
    public class Servicio_Porteros2N : PGServicio
    {
        /// <summary>
        /// Allows one holder at a time. UpdateTerminalList, UpdateTerminalFromDB,
        /// CheckForNewDevices and OnFinalizar all take it, so two rebuilds of porteros never
        /// interleave. SemaphoreSlim is not reentrant, so none of these methods can call another of
        /// them while holding it.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        #region Propiedades
        public override int IDServicio { get { return 49; } }
        public override string Nombre { get { return Properties.Resource.Servicio_Porteros2N; } }
        public override string Descripcion { get { return Properties.Resource.Servicio_Porteros2N; } }
        public override Image Imagen { get { return PAComun.Properties.Resources.Servicio_Porteros2N; } }
        private View.ViewControl_Portero2N ViewControl_Portero2N;
        /// <summary>
        /// Live terminals keyed by TerminalID. The dictionary is created in OnIniciar and stays
        /// null until then. Each entry is added after its Portero2N has been placed in the view and
        /// before its Init runs.
        /// </summary>
        private Dictionary<int, Portero2N> porteros;
        /// <summary>
        /// Built anew on every read. It lists the event types that OnProcesarEvento handles,
        /// including PAEvento_NotificacionCambio, which is accepted and then ignored.
        /// </summary>
        public override List<Type> ClasesEventoRecepcion
        {
            get
            {
                List<Type> lista = new List<Type>();
                lista.Add(typeof(Evento2N));
                lista.Add(typeof(PAEvento_RecursoModificado));
                lista.Add(typeof(PAEvento_RecursoAsignado));
                lista.Add(typeof(PGEvento_ActualizacionVisita));
                lista.Add(typeof(Eventos.PGEvento_FinalizarVisita));
                lista.Add(typeof(Eventos.PGEvento_Timer1m));
                lista.Add(typeof(PAEvento_NotificacionCambio));
                return lista;
            }
        }

        public override bool RequiereLicencia { get { return true; } }
        /// <summary>
        /// Base address of the HTTP listener, built in OnIniciar from the local IPv4 address and
        /// port 9696.
        /// </summary>
        public string EmbedioURL { get; private set; }

        protected override Type ClaseVentana
        {
            get { return typeof(FServicio_Porteros2N); }
        }

        protected override Type ClaseConfiguracion
        {
            get { return typeof(Cfg_Servicio_Porteros2N); }
        }

        /// <summary>
        /// Null when Configuracion is not a Cfg_Servicio_Porteros2N. Every startup flag and timer
        /// period below is read through this property at the moment it is used.
        /// </summary>
        public Cfg_Servicio_Porteros2N CurrentConfig
        {
            get { return Configuracion as Cfg_Servicio_Porteros2N; }
        }
        #endregion
        #region Funciones
        /// <summary>
        /// Rebuilds the whole terminal set from the database. Each type -700 record gets a fresh
        /// Portero2N. Any old instance with the same TerminalID is stopped and removed from
        /// porteros first, so after the loop porteros holds only terminals no longer in the
        /// database. Those are stopped and deleted from the view, and then the new dictionary
        /// replaces the old one. Example: old {5,7} and database {5,9} give 5 replaced, 9 added,
        /// and 7 stopped and deleted.
        /// </summary>
        public void UpdateTerminalList()
        {
            semaphore.Wait();
            try
            {
                using (BDDataContext db = new BDDataContext())
                {
                    Dictionary<int, Portero2N> porterosNuevos = new Dictionary<int, Portero2N>();
                    // Unlike CheckForNewDevices, this also includes records that have no IDZona.
                    foreach (REC_Recurso rec in db.REC_Recursos.Where(x => x.IDTipoRecurso == -700))
                    {
                        Portero2N portero = new Portero2N(rec, this);
                        ViewControl_Portero2N.SetOrUpdateTerminal(portero);
                        if (porteros.TryGetValue(portero.TerminalID, out Portero2N portero2NOld))
                        {
                            portero2NOld.Stop();
                            porteros.Remove(portero.TerminalID);
                        }
                        porterosNuevos.Add(portero.TerminalID, portero);
                        // Init runs only after the terminal is in the view and in the new
                        // dictionary, and it gets the two startup flags for the user-access check
                        // and the event download.
                        portero.Init(CurrentConfig.ComprobarUsuariosPermitidosAlInicio, CurrentConfig.DescargarEventosDispositivoAlInicio);
                    }
                    // Stop porteros quitados de la BD
                    foreach (Portero2N portero in porteros.Values.ToList())
                    {
                        portero.Stop();
                        porteros.Remove(portero.TerminalID);
                        ViewControl_Portero2N.DeleteTerminalByID(portero.TerminalID);
                    }
                    // The swap happens while the semaphore is still held, so the other locking
                    // methods never see a partly built dictionary.
                    porteros = porterosNuevos;
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Refreshes a single terminal. It is always removed from the view and, if present, stopped
        /// and dropped from porteros. It is recreated only if a type -700 record with that ID still
        /// exists, so a deleted or retyped resource simply disappears.
        /// </summary>
        public void UpdateTerminalFromDB(int recursoID)
        {
            semaphore.Wait();
            try
            {
                ViewControl_Portero2N.DeleteTerminalByID(recursoID);
                if (porteros.TryGetValue(recursoID, out Portero2N portero))
                {
                    portero.Stop();
                    porteros.Remove(recursoID);
                }
                using (BDDataContext db = new BDDataContext())
                {
                    REC_Recurso recurso = db.REC_Recursos.Where(x => x.IDTipoRecurso == -700 && x.ID == recursoID).FirstOrDefault();
                    if (recurso != null)
                    {
                        Portero2N portero2N = new Portero2N(recurso, this);
                        SetOrUpdateTerminal(portero2N);
                        porteros.Add(portero2N.TerminalID, portero2N);
                        portero2N.Init(CurrentConfig.ComprobarUsuariosPermitidosAlInicio, CurrentConfig.DescargarEventosDispositivoAlInicio);
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Adds terminals only for type -700 records that have a zone and are not yet in porteros.
        /// It never stops, replaces or removes existing ones, so changes to known terminals go
        /// through UpdateTerminalFromDB or UpdateTerminalList.
        /// </summary>
        public void CheckForNewDevices()
        {
            semaphore.Wait();
            try
            {
                using (BDDataContext db = new BDDataContext())
                {
                    foreach (REC_Recurso rec in db.REC_Recursos.Where(x => x.IDTipoRecurso == -700 && x.IDZona != null))
                    {
                        if (!porteros.TryGetValue(rec.ID, out Portero2N portero))
                        {
                            portero = new Portero2N(rec, this);
                            SetOrUpdateTerminal(portero);
                            porteros.Add(portero.TerminalID, portero);
                            portero.Init(CurrentConfig.ComprobarUsuariosPermitidosAlInicio, CurrentConfig.DescargarEventosDispositivoAlInicio);
                        }

                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// ViewControl_Portero2N exists only after OnIniciar has created it.
        /// </summary>
        public void SetOrUpdateTerminal(Portero2N portero2N)
        {
            ViewControl_Portero2N.SetOrUpdateTerminal(portero2N);
        }

        public void LogData(View.FLogPortero2N.TipoMensaje tipo, uint idMensaje, int idTerminal, string direccionIP, string texto)
        {
            ViewControl_Portero2N.LogData(tipo, idMensaje, idTerminal, direccionIP, texto);
        }

        public void LogException(Exception e, int terminalID, string iPAddress, uint idMensaje)
        {
            ViewControl_Portero2N.LogException(e, terminalID, iPAddress, idMensaje);
        }

        #endregion
        #region Servicio

        protected override void OnIniciar()
        {
            // ServicePointManager's callback applies to the whole process, covering every HTTPS
            // request made through that API and not only the ones to terminals. OnFinalizar
            // removes it.
            if (CurrentConfig.PermitirCertificadosNoFirmados)
            {
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(Certificate2NValidationBypass);
            }
            // Añadimos URL con IP del PC y puerto 9696 (la dirección de sondeo, del appSettings DireccionSondeoIP)
            string ip;
            // Connecting a UDP socket sends nothing; the OS only picks a route. LocalEndPoint
            // therefore gives the address of the interface that would reach the probe address, and
            // port 65530 is never contacted.
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
            {
                socket.Connect(System.Configuration.ConfigurationManager.AppSettings["DireccionSondeoIP"] ?? "8.8.8.8", 65530);
                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                ip = endPoint.Address.ToString();
            }
            EmbedioURL = "http://" + ip + ":9696/";

            // Iniciamos Embedio (html API)
            server = new WebServer(o => o
            .WithUrlPrefix(EmbedioURL)
            .WithMode(HttpListenerMode.EmbedIO))
            .OnPost(PostHandling);

            // Every POST under the prefix goes to PostHandling, and other HTTP methods have no
            // handler.
            server.Start();

            // Each countdown starts at its full period, so the first periodic run comes that many
            // timer ticks after start rather than on the first tick.
            minutesLeftCheckUsersAccess = CurrentConfig.ComprobarUsuariosPermitidosPeriodicamente;
            minutesLeftDownloadEvents = CurrentConfig.DescargarEventosDispositivoPeriodicamente;
            minutesLeftCheckDevices = CurrentConfig.ComprobarNuevosPorteros2NPeriodicamente;
            minutesLeftCheckDeviceConnection = CurrentConfig.ComprobarConexionPeriodicamente;

            porteros = new Dictionary<int, Portero2N>();

            // Ventana must be an FServicio_Porteros2N. The view has to exist before
            // UpdateTerminalList runs, because that method writes to it.
            ViewControl_Portero2N = new View.ViewControl_Portero2N(Ventana as FServicio_Porteros2N);
            UpdateTerminalList();
        }

        private WebServer server;

        /// <summary>
        /// Loads the body as a JSON object and looks for terminalID. The token's text form is
        /// parsed, so both 12 and "12" are accepted. A missing key, a non-integer value or an
        /// unknown terminal is silently ignored. A known terminal produces an EventoLlamada2N
        /// carrying its resource ID. A body that is not a JSON object makes LoadAsync throw.
        /// </summary>
        private async Task PostHandling(IHttpContext context)
        {
            using (TextReader reader = context.OpenRequestText()) // TextReader over the HTTP request stream
            using (JsonTextReader jsonReader = new JsonTextReader(reader))
            {
                JObject jObject = await JObject.LoadAsync(jsonReader).ConfigureAwait(false);
                if (jObject.TryGetValue("terminalID", out JToken terminalID))
                {
                    if (int.TryParse(terminalID.ToString(), out int terminalId))
                    {
                        if (porteros.TryGetValue(terminalId, out Portero2N portero))
                        {
                            EventoLlamada2N evento = new EventoLlamada2N { portero = portero.Recurso.ID };
                            base.Servidor.EnviarEvento(this, evento);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Takes the semaphore so no rebuild can run while the listener is disposed and every
        /// terminal is stopped. The removal uses a new delegate for the same method on the same
        /// instance, which counts as equal to the one added in OnIniciar, and removing a delegate
        /// that was never added does nothing.
        /// </summary>
        protected override void OnFinalizar()
        {
            semaphore.Wait();
            server.Dispose();

            foreach (Portero2N portero in porteros.Values)
            {
                portero.Stop();
            }
            ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(Certificate2NValidationBypass);
            semaphore.Release();
        }

        /// <summary>
        /// Accepts the certificate when there are no policy errors, and also whenever any
        /// certificate is presented, whatever the errors. It returns false only when there are
        /// errors and the certificate is null.
        /// </summary>
        private bool Certificate2NValidationBypass(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }
            else
            {
                if (certificate != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Minute countdowns for the periodic tasks. They are decremented on each PGEvento_Timer1m
        /// and reset to their configured period after their task runs.
        /// </summary>
        private int minutesLeftCheckUsersAccess;
        private int minutesLeftDownloadEvents;
        private int minutesLeftCheckDevices;
        private int minutesLeftCheckDeviceConnection;

        protected override void OnProcesarEvento(PGEvento evento)
        {
            switch (evento)
            {
                case PAEvento_RecursoModificado recursoModificado:
                    // Changes to resource types -78 or -2 recheck user access on every terminal. A
                    // change to a type -700 resource rebuilds only that terminal. Each path is
                    // gated by its own config switch.
                    if ((recursoModificado.IDTipoRecurso == -78 || recursoModificado.IDTipoRecurso == -2) && CurrentConfig.ActualizarPorteroModificacionDeTarjetas)
                    {
                        foreach (Portero2N portero in porteros.Values)
                        {
                            portero.CheckUsersAccess();
                        }
                    }
                    else if (recursoModificado.IDTipoRecurso == -700 && CurrentConfig.ActualizarPorteroModificacionDeRecurso)
                        UpdateTerminalFromDB(recursoModificado.IDRecurso);
                    break;
                case PAEvento_RecursoAsignado recursoAsignado:
                    // Follows the same rules as a modified resource.
                    if ((recursoAsignado.IDTipoRecurso == -78 || recursoAsignado.IDTipoRecurso == -2) && CurrentConfig.ActualizarPorteroModificacionDeTarjetas)
                    {
                        foreach (Portero2N portero in porteros.Values)
                        {
                            portero.CheckUsersAccess();
                        }
                    }
                    else if (recursoAsignado.IDTipoRecurso == -700 && CurrentConfig.ActualizarPorteroModificacionDeRecurso)
                        UpdateTerminalFromDB(recursoAsignado.IDRecurso);
                    break;

                // Commands aimed at listed terminal IDs, where IDs not in porteros are skipped.
                // ActualizarLista is the exception: it reloads each ID from the database, so it
                // can add a terminal. Refrescar ignores the list and rebuilds everything.
                case Evento2N evento2N:
                    switch (evento2N.Accion)
                    {
                        case Evento2N.TipoAccion.Reset:
                            foreach (int terminal in evento2N.IdTerminales)
                            {
                                if (porteros.TryGetValue(terminal, out Portero2N portero))
                                {
                                    portero.Reset();
                                }
                            }
                            break;
                        case Evento2N.TipoAccion.Log:
                            foreach (int terminal in evento2N.IdTerminales)
                            {
                                if (porteros.TryGetValue(terminal, out Portero2N portero))
                                {
                                    portero.DownloadDeviceLog();
                                }
                            }
                            break;
                        case Evento2N.TipoAccion.ActualizarLista:
                            foreach (int terminal in evento2N.IdTerminales)
                            {
                                UpdateTerminalFromDB(terminal);
                            }
                            break;
                        case Evento2N.TipoAccion.CheckUsuariosPermitidos:
                            foreach (int terminal in evento2N.IdTerminales)
                            {
                                if (porteros.TryGetValue(terminal, out Portero2N portero))
                                {
                                    portero.CheckUsersAccess();
                                }
                            }
                            break;
                        case Evento2N.TipoAccion.Open:
                            foreach (int terminal in evento2N.IdTerminales)
                            {
                                if (porteros.TryGetValue(terminal, out Portero2N portero))
                                {
                                    portero.SendOpenDoor();
                                }
                            }
                            break;
                        case Evento2N.TipoAccion.Refrescar:
                            UpdateTerminalList();
                            break;
                    }
                    break;
                case Eventos.PGEvento_Timer1m timer1m:
                    // A period of 0 or less disables the task, because && short-circuits and the
                    // counter is not even decremented. Example with a period of 5: the counter
                    // goes 4, 3, 2, 1, 0, and on the fifth tick the task runs and the counter is
                    // reset to 5.
                    bool checkUsersAccess = CurrentConfig.ComprobarUsuariosPermitidosPeriodicamente > 0 && --minutesLeftCheckUsersAccess <= 0;
                    bool downloadEvents = CurrentConfig.DescargarEventosDispositivoPeriodicamente > 0 && --minutesLeftDownloadEvents <= 0;
                    bool checkDevices = CurrentConfig.ComprobarNuevosPorteros2NPeriodicamente > 0 && --minutesLeftCheckDevices <= 0;
                    // Both tasks share one pass over the terminals, and for each terminal access
                    // is checked before the log is downloaded.
                    if (checkUsersAccess || downloadEvents)
                    {
                        foreach (Portero2N portero in porteros.Values)
                        {
                            if (checkUsersAccess) portero.CheckUsersAccess();
                            if (downloadEvents) portero.DownloadDeviceLog();
                        }
                        // Cada contador vuelve a empezar solo cuando su tarea se ha ejecutado
                        if (checkUsersAccess) minutesLeftCheckUsersAccess = CurrentConfig.ComprobarUsuariosPermitidosPeriodicamente;
                        if (downloadEvents) minutesLeftDownloadEvents = CurrentConfig.DescargarEventosDispositivoPeriodicamente;
                    }
                    if (checkDevices)
                    {
                        // CheckForNewDevices takes the semaphore itself, and this handler does not
                        // hold it.
                        CheckForNewDevices();
                        minutesLeftCheckDevices = CurrentConfig.ComprobarNuevosPorteros2NPeriodicamente;
                    }
                    // This check is not gated by a positive setting. With
                    // ComprobarConexionPeriodicamente at 0 or less, the counter is reset to that
                    // value and the check runs on every tick.
                    if (--minutesLeftCheckDeviceConnection <= 0)
                    {
                        minutesLeftCheckDeviceConnection = CurrentConfig.ComprobarConexionPeriodicamente;
                        foreach (Portero2N portero in porteros.Values)
                        {
                            portero.CheckConnection();
                        }
                    }
                    break;
                // Any visit update, like the end of a visit below, rechecks access on every
                // terminal with no config switch.
                case PGEvento_ActualizacionVisita _:
                    foreach (Portero2N portero in porteros.Values)
                    {
                        portero.CheckUsersAccess();
                    }
                    break;
                case Eventos.PGEvento_FinalizarVisita _:
                    foreach (Portero2N portero in porteros.Values)
                    {
                        portero.CheckUsersAccess();
                    }
                    break;
                case PAEvento_NotificacionCambio _:
                    break;
                default:
                    break;
            }

        }
        #endregion
        #region Eventos
        #endregion

    }
}
