// Stand-in for the platform's PAComun library (the maker's, not served): the events, the service's
// configuration and the card configurations the service reads, and the zones' plan coordinates.
using System.Drawing;
using BD;
using PGNucleo;

namespace PAComun.Clases
{
    public class PAEvento_RecursoModificado : PGEvento
    {
        public int IDTipoRecurso;
        public int IDRecurso;
    }

    public class PAEvento_RecursoAsignado : PGEvento
    {
        public int IDTipoRecurso;
        public int IDRecurso;
    }

    public class PAEvento_NotificacionCambio : PGEvento
    {
    }
}

namespace PAComun.Clases.ModuloGestionVisitas
{
    public class PGEvento_ActualizacionVisita : PGEvento
    {
    }
}

namespace PAComun.Clases.Areas.Servicios.Servicio_Porteros2N.ConfiguracionServicios
{
    /// <summary>The service's settings, read from XML by the container. Periods in minutes; 0 turns one off.</summary>
    public class Cfg_Servicio_Porteros2N
    {
        public bool PermitirCertificadosNoFirmados { get; set; }
        public bool ComprobarUsuariosPermitidosAlInicio { get; set; }
        public bool DescargarEventosDispositivoAlInicio { get; set; }
        public int ComprobarUsuariosPermitidosPeriodicamente { get; set; }
        public int DescargarEventosDispositivoPeriodicamente { get; set; }
        public int ComprobarNuevosPorteros2NPeriodicamente { get; set; }
        public int ComprobarConexionPeriodicamente { get; set; }
        public bool ActualizarPorteroModificacionDeTarjetas { get; set; }
        public bool ActualizarPorteroModificacionDeRecurso { get; set; }
    }
}

namespace PAComun.ConfiguracionRecursosXML
{
    public class ConfiguracionRecurso
    {
    }

    public class Dispositivo_RFID : ConfiguracionRecurso
    {
        public string CodigoRFID { get; set; }
    }

    public class Dispositivo_MiFare : ConfiguracionRecurso
    {
        public string CodigoRFID { get; set; }
    }
}

namespace PAComun.Zonas
{
    /// <summary>A zone's position on its plan: its own offset plus its parents' below the zone that has the plan.</summary>
    public static class CoordenadasTotales
    {
        public static int CoordenadaX(PLA_Zona zona) => Sumar(zona, z => z.X);

        public static int CoordenadaY(PLA_Zona zona) => Sumar(zona, z => z.Y);

        private static int Sumar(PLA_Zona zona, System.Func<PLA_Zona, int> coordenada)
        {
            int total = 0;
            using (var db = new BDDataContext())
            {
                while (zona != null && !zona.TienePlano)
                {
                    total += coordenada(zona);
                    zona = System.Linq.Enumerable.FirstOrDefault(db.PLA_Zonas, z => z.ID == zona.IDZonaPadre);
                }
            }
            return total;
        }
    }
}

namespace PAComun.Properties
{
    /// <summary>The platform's images: blank placeholders.</summary>
    public static class Resources
    {
        public static Image Servicio_Porteros2N => new Bitmap(32, 32);
    }
}
