using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BD;
using PAComun.Clases.Areas.Servicios.Servicio_Porteros2N.ConfiguracionServicios;
using PGNucleo;
using Portero2N;
using Servicio_Porteros2N.Eventos;
using Servicio_Porteros2N.View;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Servicio_Porteros2N.Tests
{
    /// <summary>
    /// The service as the container joins it: the tests' data in the BD stand-in, intercom stand-ins at 127.0.0.2, .4
    /// (refusing credentials), .5 and .6 (none at .9), and the service started behind the licence check with its window
    /// on a UI thread.
    /// </summary>
    public class Entorno : IDisposable
    {
        private static readonly Control ui = CrearHiloUI();
        private static readonly Dictionary<string, Intercomunicador> porteros = new[] { "127.0.0.2", "127.0.0.4", "127.0.0.5", "127.0.0.6" }
            .ToDictionary(ip => ip, ip => { var portero = new Intercomunicador(ip, ip == "127.0.0.4"); portero.Iniciar(); return portero; });

        public PGServidor Servidor { get; } = new PGServidor();
        public Service.Servicio_Porteros2N Servicio { get; } = new Service.Servicio_Porteros2N();
        public List<PGEvento> Enviados { get; } = new List<PGEvento>();
        public FServicio_Porteros2N Ventana => (FServicio_Porteros2N)Servicio.Ventana;

        public Entorno() : this(new Cfg_Servicio_Porteros2N { ComprobarUsuariosPermitidosAlInicio = true, DescargarEventosDispositivoAlInicio = true, ComprobarConexionPeriodicamente = 1, ActualizarPorteroModificacionDeRecurso = true })
        {
        }

        protected Entorno(Cfg_Servicio_Porteros2N cfg)
        {
            CargarDatos(d => { });
            Servidor.EventoEnviado += e => { lock (Enviados) Enviados.Add(e); };
            EnUI(() => { Servicio.IniciarConLicenciaConcedida(Servidor, cfg); Ventana.Show(); });
            Esperar(() => Estado(11) == Properties.Resource.EstadoReposo && Estado(14) == Properties.Resource.EstadoReposo);
        }

        /// <summary>One UI thread for the whole run: the windows of every test live there. If it can't make its window
        /// (no display), the run fails with that error instead of waiting for it.</summary>
        private static Control CrearHiloUI()
        {
            Control control = null;
            Exception error = null;
            var listo = new ManualResetEventSlim();
            var hilo = new Thread(() =>
            {
                try { control = new Control(); _ = control.Handle; }
                catch (Exception e) { error = e; }
                listo.Set();
                if (error == null) Application.Run();
            }) { IsBackground = true };
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.Start();
            listo.Wait();
            if (error != null)
                throw new InvalidOperationException("El hilo de las ventanas no arranca", error);
            return control;
        }

        public static Intercomunicador Portero(string ip) => porteros[ip];

        public static void EnUI(Action accion) => ui.Invoke(accion);

        public static T EnUI<T>(Func<T> funcion) => (T)ui.Invoke(funcion);

        /// <summary>Loads the tests' data, changed as given.</summary>
        public static void CargarDatos(Action<System.Xml.Linq.XDocument> cambio)
        {
            var datos = System.Xml.Linq.XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Datos.xml"));
            cambio(datos);
            string fichero = Path.GetTempFileName();
            datos.Save(fichero);
            BDDataContext.CargarDatos(fichero);
            File.Delete(fichero);
        }

        public static void Esperar(Func<bool> condicion, int segundos = 20, [System.Runtime.CompilerServices.CallerLineNumber] int linea = 0)
        {
            DateTime limite = DateTime.Now.AddSeconds(segundos);
            while (!condicion() && DateTime.Now < limite)
                Thread.Sleep(100);
            Assert.True(condicion(), "No se cumplió en " + segundos + " s la condición de la línea " + linea);
        }

        public void Enviar(PGEvento evento) => Servidor.EnviarEvento(null, evento);

        /// <summary>Sends an action for an intercom and waits until it has run: a log download queues behind it, and the unit ends at rest.</summary>
        public void EnviarYEsperar(Evento2N.TipoAccion accion, int terminal, string ip)
        {
            int desde = Peticiones(ip).Count;
            Enviar(new Evento2N { Accion = accion, IdTerminales = { terminal } });
            Enviar(new Evento2N { Accion = Evento2N.TipoAccion.Log, IdTerminales = { terminal } });
            int descargas = accion == Evento2N.TipoAccion.Log ? 2 : 1;
            Esperar(() => Peticiones(ip, desde).Count(p => p.StartsWith("GET /api/log/pull")) == descargas && Estado(terminal) == Properties.Resource.EstadoReposo);
        }

        public DataGridViewRow Fila(int terminalID) => EnUI(() => Ventana.ListaPorteros.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Equals(r.Cells[0].Value, terminalID)));

        /// <summary>Opens a window from the context menu of an intercom's row (0: log, 2: video) and returns it.</summary>
        public T AbrirDesdeMenu<T>(int terminalID, int opcion) where T : Form => EnUI(() =>
        {
            Ventana.ListaPorteros.CurrentCell = Fila(terminalID).Cells[1];
            Ventana.ListaPorteros.ContextMenuStrip.Items[opcion].PerformClick();
            return Application.OpenForms.OfType<T>().Last();
        });

        public string Estado(int terminalID) => EnUI(() => Fila(terminalID)?.Cells[4].Value as string);

        /// <summary>The requests an intercom received from the index given on.</summary>
        public static List<string> Peticiones(string ip, int desde = 0)
        {
            lock (porteros[ip].Peticiones) return porteros[ip].Peticiones.Skip(desde).ToList();
        }

        public void Dispose()
        {
            EnUI(() => { Servicio.Finalizar(); Ventana.Hide(); });
        }
    }
}
