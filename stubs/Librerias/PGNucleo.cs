// Stand-in for the platform's PGNucleo library (the maker's, not served): the service base class with the
// container's licence check, the server that hands events to the started services, and the helpers the
// service calls. Written from the service's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PGNucleo
{
    public class PGEvento
    {
        public override string ToString() => Descripcion.De(this);
    }

    public abstract class PGServicio
    {
        public abstract int IDServicio { get; }
        public abstract string Nombre { get; }
        public abstract string Descripcion { get; }
        public abstract Image Imagen { get; }
        public abstract List<Type> ClasesEventoRecepcion { get; }
        public abstract bool RequiereLicencia { get; }
        protected abstract Type ClaseVentana { get; }
        protected abstract Type ClaseConfiguracion { get; }

        public object Configuracion { get; private set; }
        public Form Ventana { get; private set; }
        public PGServidor Servidor { get; private set; }

        /// <summary>
        /// The container's start: its licence check. No licence is held here, so a service that
        /// requires one is refused, always.
        /// </summary>
        public bool Iniciar(PGServidor servidor, object configuracion)
        {
            if (RequiereLicencia)
            {
                Console.WriteLine("Licencia: el servicio " + Nombre + " requiere licencia y no hay ninguna; no se inicia.");
                return false;
            }
            IniciarConLicenciaConcedida(servidor, configuracion);
            return true;
        }

        /// <summary>
        /// What the container does once a licence is granted: configuration, window (its handle
        /// created, since OnIniciar invokes on it), OnIniciar, then the service receives events.
        /// </summary>
        public void IniciarConLicenciaConcedida(PGServidor servidor, object configuracion)
        {
            Servidor = servidor;
            Configuracion = configuracion;
            Ventana = (Form)Activator.CreateInstance(ClaseVentana);
            Ventana.Text = Nombre;
            _ = Ventana.Handle;
            OnIniciar();
            servidor.Registrar(this);
        }

        public void ProcesarEvento(PGEvento evento)
        {
            if (ClasesEventoRecepcion.Contains(evento.GetType()))
                OnProcesarEvento(evento);
        }

        public void Finalizar()
        {
            Servidor?.Quitar(this);
            OnFinalizar();
        }

        protected abstract void OnIniciar();
        protected abstract void OnFinalizar();
        protected abstract void OnProcesarEvento(PGEvento evento);
    }

    public interface IContenedorCliente
    {
        void EnviarEventoAlServidor(PGEvento evento);
    }

    public static class PGFContenedorCliente
    {
        /// <summary>The container's link to the server; the last server created.</summary>
        public static IContenedorCliente IContenedorCliente { get; set; }
    }

    /// <summary>
    /// The platform's server: delivers each event to every started service that receives its type, one
    /// at a time on its own thread, and prints it.
    /// </summary>
    public class PGServidor : IContenedorCliente
    {
        private readonly BlockingCollection<PGEvento> cola = new BlockingCollection<PGEvento>();
        private readonly List<PGServicio> servicios = new List<PGServicio>();

        /// <summary>Raised on the server's thread for every event it hands on.</summary>
        public event Action<PGEvento> EventoEnviado;

        public PGServidor()
        {
            PGFContenedorCliente.IContenedorCliente = this;
            new Thread(Repartir) { IsBackground = true, Name = "PGServidor" }.Start();
        }

        internal void Registrar(PGServicio servicio) { lock (servicios) servicios.Add(servicio); }

        internal void Quitar(PGServicio servicio) { lock (servicios) servicios.Remove(servicio); }

        public void EnviarEvento(PGServicio emisor, PGEvento evento)
        {
            Console.WriteLine("Servidor: " + evento);
            cola.Add(evento);
        }

        public void EnviarEventoAlServidor(PGEvento evento) => EnviarEvento(null, evento);

        private void Repartir()
        {
            foreach (PGEvento evento in cola.GetConsumingEnumerable())
            {
                PGServicio[] destinos;
                lock (servicios) destinos = servicios.ToArray();
                foreach (PGServicio servicio in destinos)
                {
                    try { servicio.ProcesarEvento(evento); }
                    catch (Exception e) { Console.WriteLine("Servidor: " + servicio.Nombre + ": " + e); }
                }
                EventoEnviado?.Invoke(evento);
            }
        }
    }

    public static class PGUtilidades
    {
        public static Bitmap GenerarBitmapDeImagen(Image imagen, Size tamaño) => new Bitmap(imagen, tamaño);
    }

    public static class PGMessageBox
    {
        public static void Avisar(string mensaje, string titulo)
        {
            Console.WriteLine(titulo + ": " + mensaje);
            MessageBox.Show(mensaje, titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Prints an object as its type and its public fields and properties.</summary>
    internal static class Descripcion
    {
        public static string De(object o) => o.GetType().Name + " { " + string.Join(", ",
            o.GetType().GetFields().Select(f => f.Name + " = " + Valor(f.GetValue(o)))
            .Concat(o.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Select(p => p.Name + " = " + Valor(p.GetValue(o))))) + " }";

        private static string Valor(object v) => v is System.Collections.IEnumerable e && !(v is string) ? "[" + string.Join(", ", e.Cast<object>()) + "]" : v?.ToString() ?? "null";
    }
}

namespace PGNucleo.Properties
{
    /// <summary>The platform's images: blank placeholders.</summary>
    public static class Resources
    {
        public static Image AbrirPuerta => new Bitmap(30, 30);
        public static Image ColgarLlamada => new Bitmap(30, 30);
    }
}
