namespace Servicio_Porteros2N.Tools {
  using ComponentFactory.Krypton.Toolkit;
  using PAComun.Clases;
  using PAComun.ConfiguracionRecursosXML;
  using Servicio_Porteros2N.View;
  using PGNucleo;
  using System;
  using System.Drawing;
  using System.Globalization;
  using System.Threading;
  using System.Windows.Forms;
  using static Servicio_Porteros2N.View.FLogPortero2N;

  /// <summary>
  /// Extensiones de función para el trabajo de Conserjerias.
  /// </summary>
  public static class ExtensionTools {
    /// <summary>
    /// Añade una linea a la lista de mensajes.
    /// </summary>
    /// <param name="lista">La lista a modificar.</param>
    /// <param name="tipo">El tipo de mensaje a añadir.</param>
    /// <param name="idElemento">Elemento genérico que genera el mensaje. Ej: Portero 2N.</param>
    /// <param name="idMensaje">El identificador único de mensaje.</param>
    /// <param name="texto">El texto a mostrar.</param>
    public static void AddMessage(this KryptonDataGridView lista, TipoMensaje tipo, string idElemento, uint idMensaje, string texto, int maxMessageRows = 500) {
      string time = DateTime.Now.ToString("HH:mm:ss.fff");
      // Oldest rows go first so the grid holds at most maxMessageRows after the add. With the
      // default 500 and 500 rows, one is removed and the new row makes 500 again.
      while(maxMessageRows <= lista.Rows.Count) {
        lista.Rows.RemoveAt(0);
      }
      // The view is measured after trimming and before adding. The grid scrolls on only when the
      // last row was in view, so a user reading older rows is not moved.
      int firstDisplayedRow = lista.FirstDisplayedScrollingRowIndex;
      int displayedCount = lista.DisplayedRowCount(true);
      int lastRowIndex = lista.RowCount - 1;
      int lastDisplayedRow = firstDisplayedRow + displayedCount - 1;
      int lastRow = lista.Rows.Add();
      DataGridViewRow row = lista.Rows[lastRow];
      row.Cells[0].Value = idElemento;
      row.Cells[1].Value = time;
      // The message id is written as eight uppercase hex digits, e.g. 255 becomes 000000FF.
      row.Cells[2].Value = idMensaje.ToString("X8");
      row.Cells[3].Value = texto;
      switch(tipo) {
        case TipoMensaje.Error: {
          row.DefaultCellStyle.BackColor = Color.FromArgb(255, 200, 200);
          break;
        }
        case TipoMensaje.Atencion: {
          row.DefaultCellStyle.BackColor = Color.FromArgb(200, 255, 200);
          break;
        }
        case TipoMensaje.Informacion: {
          break;
        }
      }
      if(lastDisplayedRow == lastRowIndex) {
        lista.FirstDisplayedScrollingRowIndex = firstDisplayedRow + 1;
      }
    }

    /// <summary>
    /// Devuelve el primer día de la semana para la fecha de referencia.
    /// </summary>
    /// <param name="dt">Fecha de referencia.</param>
    public static DateTime FirstDayOfWeek(this DateTime dt) {
      CultureInfo culture = Thread.CurrentThread.CurrentCulture;
      // The day difference is wrapped into 0..6. With Monday first, a Sunday gives -1 + 7 = 6 days
      // back.
      int diff = dt.DayOfWeek - culture.DateTimeFormat.FirstDayOfWeek;
      if(diff < 0) {
        diff += 7;
      }

      return dt.AddDays(-diff).Date;
    }

    /// <summary>
    /// Devuelve el último día de la semana para la fecha de referencia.
    /// </summary>
    /// <param name="dt">Fecha de referencia.</param>
    public static DateTime LastDayOfWeek(this DateTime dt) {
      DateTime ret = dt.FirstDayOfWeek();
      ret = ret.AddDays(7);
      // This is the start of the next week minus one second, e.g. Sunday 23:59:59 when Monday is
      // first.
      return ret.AddSeconds(-1);
    }
  }
}
