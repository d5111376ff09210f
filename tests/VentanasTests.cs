/*
 * Tests the service and its log window without the shared fixture. Starting with a bare server and
 * an empty configuration fails, the file log writes one semicolon-separated line per message, and
 * the grid log keeps only the latest messages and colours the errors. Windows are built and read
 * on the UI thread through EnUI.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PAComun.Clases.Areas.Servicios.Servicio_Porteros2N.ConfiguracionServicios;
using PGNucleo;
using Servicio_Porteros2N.View;
using Xunit;
using static Servicio_Porteros2N.Tests.Entorno;

namespace Servicio_Porteros2N.Tests
{
    public class VentanasTests
    {
        [Fact]
        public void Licencia_ElContenedorNoIniciaElServicio()
        {
            var servicio = new Service.Servicio_Porteros2N();
            // A new PGServidor and a default configuration make Iniciar return false, and Ventana
            // stays null, so no window is created.
            Assert.False(servicio.Iniciar(new PGServidor(), new Cfg_Servicio_Porteros2N()));
            Assert.Null(servicio.Ventana);
        }

        [Fact]
        public void LogEnFichero_UnaLineaPorMensaje()
        {
            string fichero = Path.GetTempFileName();
            // On the UI thread: under Mono the first control made sets the thread that every await on a window's
            // thread resumes on, and a test thread never runs those.
            EnUI(() =>
            {
                // The file path is the last argument; each AddMessage call appends one line to it.
                var log = new FLogPortero2N(null, true, null, fichero);
                log.AddMessage(FLogPortero2N.TipoMensaje.Error, "127.0.0.2", 255, "fallo");
                log.AddMessage(FLogPortero2N.TipoMensaje.Informacion, "127.0.0.3", 0x1A2B, "hola");
            });
            string[] lineas = File.ReadAllLines(fichero);
            File.Delete(fichero);
            Assert.Equal(2, lineas.Length);
            // A line holds a type tag, the address, 15 digits, the code as 8 uppercase hex digits,
            // and the text. For example, 255 becomes 000000FF and 0x1A2B becomes 00001A2B.
            Assert.Matches(@"^ERR;127\.0\.0\.2;\d{15};000000FF;fallo$", lineas[0]);
            Assert.Matches(@"^INF;127\.0\.0\.3;\d{15};00001A2B;hola$", lineas[1]);
        }

        [Fact]
        public void LogEnRejilla_GuardaLosUltimosYColoreaLosErrores()
        {
            var filas = EnUI(() =>
            {
                // With MaxMessageCount 3 and five messages, the grid keeps messages 3, 4 and 5.
                var log = new FLogPortero2N(new FServicio_Porteros2N()) { MaxMessageCount = 3 };
                for (uint i = 1; i <= 5; i++)
                    log.AddMessage(i == 4 ? FLogPortero2N.TipoMensaje.Error : FLogPortero2N.TipoMensaje.Informacion, "127.0.0.2", i, "mensaje " + i);
                // The rows are read before Close, while the window is still open.
                var resultado = log.ListaMensajes.Rows.Cast<DataGridViewRow>().Select(r => (r.Cells[3].Value, r.DefaultCellStyle.BackColor)).ToList();
                log.Close();
                return resultado;
            });
            Assert.Equal(new object[] { "mensaje 3", "mensaje 4", "mensaje 5" }, filas.Select(f => f.Item1));
            // Row 1 is message 4, the error, which has a light red background; information rows
            // such as row 0 leave BackColor empty.
            Assert.Equal(Color.FromArgb(255, 200, 200), filas[1].Item2);
            Assert.True(filas[0].Item2.IsEmpty);
        }
    }
}
