// Stand-in for the platform's service container (a host program, not rebuilt): loads the BD stand-in's data
// and the service's configuration from the XML files beside it, starts the service with its window as the
// main window, sends PGEvento_Timer1m every minute and turns typed commands into events for the service.
// The container's licence check (PGServicio.Iniciar) refuses this service, as no licence is held here: the
// start begins behind it, where a granted licence would take it (PGServicio.IniciarConLicenciaConcedida).
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using BD;
using PAComun.Clases;
using PAComun.Clases.Areas.Servicios.Servicio_Porteros2N.ConfiguracionServicios;
using PAComun.Clases.ModuloGestionVisitas;
using PGNucleo;
using Servicio_Porteros2N.Eventos;

namespace Contenedor
{
    public static class Programa
    {
        private const string Ayuda = "Órdenes: reset|log|usuarios|abrir|actualizar <id>...; refrescar; modificado|asignado <tipo> <id>; visita; finvisita; minuto; datos <fichero>; salir";

        [STAThread]
        public static void Main()
        {
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            BDDataContext.CargarDatos(Path.Combine(carpeta, "Datos.xml"));
            Cfg_Servicio_Porteros2N cfg;
            using (var lector = File.OpenText(Path.Combine(carpeta, "Cfg_Servicio_Porteros2N.xml")))
                cfg = (Cfg_Servicio_Porteros2N)new XmlSerializer(typeof(Cfg_Servicio_Porteros2N)).Deserialize(lector);

            var servidor = new PGServidor();
            var servicio = new Servicio_Porteros2N.Service.Servicio_Porteros2N();
            servicio.IniciarConLicenciaConcedida(servidor, cfg);
            using (new System.Threading.Timer(_ => servidor.EnviarEvento(null, new PGEvento_Timer1m()), null, 60000, 60000))
            {
                new Thread(() => LeerOrdenes(servidor, servicio)) { IsBackground = true }.Start();
                Console.WriteLine(Ayuda);
                Application.Run(servicio.Ventana);
            }
            servicio.Finalizar();
        }

        private static void LeerOrdenes(PGServidor servidor, PGServicio servicio)
        {
            string linea;
            while ((linea = Console.ReadLine()) != null)
            {
                string[] p = linea.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0)
                    continue;
                if (p[0] == "salir")
                {
                    servicio.Ventana.Invoke(new Action(servicio.Ventana.Close));
                    return;
                }
                try
                {
                    PGEvento evento = Evento(p);
                    if (evento == null)
                        Console.WriteLine(Ayuda);
                    else
                        servidor.EnviarEvento(null, evento);
                }
                catch (Exception e) when (e is FormatException || e is IOException || e is InvalidOperationException || e is ArgumentException)
                {
                    Console.WriteLine("Orden no válida (" + e.Message + "): " + linea);
                }
            }
        }

        /// <summary>The event for a command; null for an unknown one. A wrong id throws.</summary>
        private static PGEvento Evento(string[] p)
        {
            switch (p[0])
            {
                case "reset": return OrdenPorteros(Evento2N.TipoAccion.Reset, p, true);
                case "log": return OrdenPorteros(Evento2N.TipoAccion.Log, p, true);
                case "usuarios": return OrdenPorteros(Evento2N.TipoAccion.CheckUsuariosPermitidos, p, true);
                case "abrir": return OrdenPorteros(Evento2N.TipoAccion.Open, p, true);
                case "actualizar": return OrdenPorteros(Evento2N.TipoAccion.ActualizarLista, p, false);
                case "refrescar": return new Evento2N { Accion = Evento2N.TipoAccion.Refrescar };
                case "modificado" when p.Length == 3: return new PAEvento_RecursoModificado { IDTipoRecurso = int.Parse(p[1]), IDRecurso = int.Parse(p[2]) };
                case "asignado" when p.Length == 3: return new PAEvento_RecursoAsignado { IDTipoRecurso = int.Parse(p[1]), IDRecurso = int.Parse(p[2]) };
                case "visita": return new PGEvento_ActualizacionVisita();
                case "finvisita": return new PGEvento_FinalizarVisita();
                case "minuto": return new PGEvento_Timer1m();
                case "datos" when p.Length == 2:
                    BDDataContext.CargarDatos(p[1]);
                    Console.WriteLine("Datos cargados de " + p[1]);
                    return new PAEvento_NotificacionCambio();
                default: return null;
            }
        }

        /// <summary>An Evento2N for the terminal ids given; with porteroExistente each must be an intercom of the database.</summary>
        private static Evento2N OrdenPorteros(Evento2N.TipoAccion accion, string[] p, bool porteroExistente)
        {
            if (p.Length < 2)
                throw new FormatException("faltan los id de los porteros");
            var evento = new Evento2N { Accion = accion, IdTerminales = p.Skip(1).Select(int.Parse).ToList() };
            using (var db = new BDDataContext())
            {
                int desconocido = evento.IdTerminales.FirstOrDefault(id => !db.REC_Recursos.Any(r => r.ID == id && r.IDTipoRecurso == -700));
                if (porteroExistente && desconocido != 0)
                    throw new ArgumentException("no hay portero 2N " + desconocido);
            }
            return evento;
        }
    }
}
