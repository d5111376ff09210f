/*
 * PGEvento subclass adding a public integer portero field, zero by default.
 */
using PGNucleo;

namespace Servicio_Porteros2N.Model.Eventos
{
    public class EventoLlamada2N : PGEvento
    {
        public int portero = 0;
    }
}
