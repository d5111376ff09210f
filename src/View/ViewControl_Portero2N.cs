/*
 * Forwards terminal-list changes and log lines from the service to the FServicio_Porteros2N
 * window. Each call goes through the window's Invoke, so the window is touched on its own thread
 * and the caller waits until the work is done.
 */
using Servicio_Porteros2N.Model;
using Servicio_Porteros2N.View;
using System;

namespace Servicio_Porteros2N.View
{
    public class ViewControl_Portero2N
    {
        private readonly FServicio_Porteros2N fservicio_porteros2N;
        public ViewControl_Portero2N(FServicio_Porteros2N view)
        {
            fservicio_porteros2N = view;
        }

        public void SetOrUpdateTerminal(Portero2N portero2N)
        {
            fservicio_porteros2N.Invoke(new Action(() =>
            {
                fservicio_porteros2N.SetTerminal(portero2N);
            }));
        }

        public void DeleteTerminalByID(int recursoID)
        {
            fservicio_porteros2N.Invoke(new Action(() =>
            {
                fservicio_porteros2N.DeletePortero2NByID(recursoID);
            }));
        }

        public void LogData(FLogPortero2N.TipoMensaje tipo, uint idMensaje, int idTerminal, string direccionIP, string texto)
        {
            fservicio_porteros2N.Invoke(new Action(() =>
            {
                fservicio_porteros2N.LogData(tipo, idMensaje, idTerminal, direccionIP, texto);
            }));
        }

        /// <summary>
        /// Writes three error lines with the same message ID: a fixed text, then the exception
        /// message, then its stack trace. Each line is marshalled to the window separately.
        /// </summary>
        public void LogException(Exception e, int terminalID, string iPAddress, uint idMensaje)
        {
            LogData(FLogPortero2N.TipoMensaje.Error, idMensaje, terminalID, iPAddress, "Error inesperado");
            LogData(FLogPortero2N.TipoMensaje.Error, idMensaje, terminalID, iPAddress, e.Message);
            LogData(FLogPortero2N.TipoMensaje.Error, idMensaje, terminalID, iPAddress, e.StackTrace);
        }
    }
}
