using PGNucleo;

namespace Servicio_Porteros2N.Eventos
{
    /// <summary>
    /// Evento que se recibe cada minuto.
    /// </summary>
    public class PGEvento_Timer1m : PGEvento
    {
    }
}
