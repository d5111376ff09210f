// Stand-in for the platform's BD library (the maker's, not served): an in-memory database shared by every
// context of the process, loaded from an XML data file, with the tables and the procedure the service uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using PAComun.ConfiguracionRecursosXML;

namespace BD
{
    /// <summary>The data file's contents.</summary>
    [XmlRoot("BD")]
    public class DatosBD
    {
        public List<REC_Recurso> Recursos { get; set; } = new List<REC_Recurso>();
        public List<PAC_Persona> Personas { get; set; } = new List<PAC_Persona>();
        public List<PLA_Zona> Zonas { get; set; } = new List<PLA_Zona>();
        public List<ACC_Permiso> Permisos { get; set; } = new List<ACC_Permiso>();
        public List<ACC_Acceso> Accesos { get; set; } = new List<ACC_Acceso>();
        public List<LOC_Localizacion> Localizaciones { get; set; } = new List<LOC_Localizacion>();
    }

    public class BDDataContext : IDisposable
    {
        private static DatosBD datos = new DatosBD();
        private readonly List<Action> pendientes = new List<Action>();

        /// <summary>Loads (or reloads) the whole database from an XML data file.</summary>
        public static void CargarDatos(string fichero)
        {
            using (var lector = File.OpenText(fichero))
                datos = (DatosBD)new XmlSerializer(typeof(DatosBD)).Deserialize(lector);
        }

        public Tabla<REC_Recurso> REC_Recursos => new Tabla<REC_Recurso>(datos.Recursos, pendientes);
        public Tabla<PAC_Persona> PAC_Personas => new Tabla<PAC_Persona>(datos.Personas, pendientes);
        public Tabla<PLA_Zona> PLA_Zonas => new Tabla<PLA_Zona>(datos.Zonas, pendientes);
        public Tabla<ACC_Acceso> ACC_Accesos => new Tabla<ACC_Acceso>(datos.Accesos, pendientes);
        public Tabla<LOC_Localizacion> LOC_Localizacions => new Tabla<LOC_Localizacion>(datos.Localizaciones, pendientes);

        /// <summary>One row per person and permitted day of [desde, hasta] on the reader.</summary>
        public IEnumerable<ACC_LeerPermisosLectorResult> ACC_LeerPermisosLector(int lector, DateTime desde, DateTime hasta)
        {
            var permisos = new Tabla<ACC_Permiso>(datos.Permisos, pendientes).Where(p => p.IDLector == lector).ToList();
            for (DateTime dia = desde.Date; dia <= hasta; dia = dia.AddDays(1))
                foreach (ACC_Permiso p in permisos.Where(p => p.DiaSemana == (int)dia.DayOfWeek))
                    yield return new ACC_LeerPermisosLectorResult { IDPersona = p.IDPersona, Fecha = dia, MinutoInicio = p.MinutoInicio, MinutoFin = p.MinutoFin };
        }

        public void SubmitChanges()
        {
            lock (datos) pendientes.ForEach(confirmar => confirmar());
            pendientes.Clear();
        }

        public void Dispose() { }
    }

    public class Tabla<T> : IEnumerable<T>
    {
        private readonly List<T> filas;
        private readonly List<Action> pendientes;

        internal Tabla(List<T> filas, List<Action> pendientes) { this.filas = filas; this.pendientes = pendientes; }

        public void InsertOnSubmit(T fila)
        {
            pendientes.Add(() =>
            {
                lock (filas) filas.Add(fila);
                Console.WriteLine("BD: " + PGNucleo.Descripcion.De(fila));
            });
        }

        public IEnumerator<T> GetEnumerator() { lock (filas) return filas.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class REC_Recurso
    {
        public int ID { get; set; }
        public int IDTipoRecurso { get; set; }
        public string Nombre { get; set; }
        public int? IDZona { get; set; }
        /// <summary>The person a card resource belongs to; 0 for none.</summary>
        public int IDPersona { get; set; }
        /// <summary>The resource's configuration XML: one element a field.</summary>
        public XmlElement Configuracion { get; set; }

        public string GetCampoConfiguracion(string campo) => Configuracion?[campo]?.InnerText;
    }

    public static class REC_RecursoExtensiones
    {
        /// <summary>The card a resource configures; null for none, and for no resource (a left join's empty side).</summary>
        public static ConfiguracionRecurso LeerConfiguracion(this REC_Recurso recurso)
        {
            switch (recurso?.IDTipoRecurso)
            {
                case -2: return new Dispositivo_RFID { CodigoRFID = recurso.GetCampoConfiguracion("CodigoRFID") };
                case -78: return new Dispositivo_MiFare { CodigoRFID = recurso.GetCampoConfiguracion("CodigoRFID") };
                default: return null;
            }
        }
    }

    public class PAC_Persona
    {
        public int ID { get; set; }
        public string Nombre { get; set; }
        public string Apellidos { get; set; }
    }

    /// <summary>A person's permission on a reader for a day of the week (0 Sunday), from minute to minute.</summary>
    public class ACC_Permiso
    {
        public int IDPersona { get; set; }
        public int IDLector { get; set; }
        public int DiaSemana { get; set; }
        public int? MinutoInicio { get; set; }
        public int? MinutoFin { get; set; }
    }

    public class ACC_LeerPermisosLectorResult
    {
        public int IDPersona { get; set; }
        public DateTime? Fecha { get; set; }
        public int? MinutoInicio { get; set; }
        public int? MinutoFin { get; set; }

        public override string ToString() => PGNucleo.Descripcion.De(this);
    }

    public class PLA_Zona
    {
        public int ID { get; set; }
        public string Nombre { get; set; }
        public int? IDZonaPadre { get; set; }
        public bool EsObjetoDePlano { get; set; }
        public bool TienePlano { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Ancho { get; set; }
        public int Alto { get; set; }

        public ConfiguracionZona LeerConfiguracion() => new ConfiguracionZona { Area = new Rectangle(X, Y, Ancho, Alto) };

        /// <summary>The nearest zone above this one that has a plan.</summary>
        public int? DaZonaPadreConPlano(BDDataContext db)
        {
            PLA_Zona zona = this;
            while (zona != null && !zona.TienePlano)
                zona = db.PLA_Zonas.FirstOrDefault(z => z.ID == zona.IDZonaPadre);
            return zona?.ID;
        }
    }

    public class ConfiguracionZona
    {
        public Rectangle Area { get; set; }
    }

    public class ACC_Acceso
    {
        public DateTime Fecha { get; set; }
        public int IDRecurso { get; set; }
        public int? IDPersona { get; set; }
        public int IDTipoIdentificacion { get; set; }
        public string Codigo { get; set; }
        public int IDTipoEstado { get; set; }
        public bool? Permitido { get; set; }
    }

    public class LOC_Localizacion
    {
        public DateTime Fecha { get; set; }
        public int? IDPersonaLocalizada { get; set; }
        public int? IDZona { get; set; }
        public int? IDZonaPlano { get; set; }
        public int IDRecursoTag { get; set; }
        public int? X { get; set; }
        public int? Y { get; set; }
    }
}
