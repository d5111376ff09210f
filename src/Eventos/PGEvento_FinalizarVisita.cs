using PGNucleo;

namespace Servicio_Porteros2N.Eventos
{
    /// <summary>
    /// Evento que se recibe al finalizar una visita.
    /// </summary>
    public class PGEvento_FinalizarVisita : PGEvento
    {
    }
}
