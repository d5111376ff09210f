/*
 * Carries one action for 2N intercoms as a PGEvento, together with the IDs of the terminals it
 * targets; IdTerminales starts as an empty list rather than null.
 */
using PGNucleo;
using System.Collections.Generic;

namespace Servicio_Porteros2N.Eventos
{
    /// <summary>
    /// Orden para los porteros 2N indicados.
    /// </summary>
    public class Evento2N : PGEvento
    {
        public enum TipoAccion
        {
            Reset,
            Log,
            ActualizarLista,
            CheckUsuariosPermitidos,
            Open,
            Refrescar
        }

        public TipoAccion Accion { get; set; }

        public List<int> IdTerminales { get; set; } = new List<int>();
    }
}
