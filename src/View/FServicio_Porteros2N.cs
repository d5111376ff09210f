/*
 * Shows each 2N intercom as one row of a read-only grid, keyed by the terminal ID in the first
 * cell, and opens log, log-to-file or video windows for the row under the context menu.
 * SetTerminal inserts or updates a row and keeps the Portero2N object in the row's Tag. The menu
 * handlers read that object back through PorteroSeleccionado. LogData passes messages to the log
 * windows this form opened, and drops closed or expired windows on every call.
 */
namespace Servicio_Porteros2N.View
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Forms;
    using ComponentFactory.Krypton.Toolkit;
    using Servicio_Porteros2N.Model;

    /// <summary>
    /// Ventana del servicio: una fila por portero 2N con su estado, y sus ventanas de log y video.
    /// </summary>
    public class FServicio_Porteros2N : Form
    {
        public KryptonDataGridView ListaPorteros;
        private DataGridViewTextBoxColumn TerminalID;
        private DataGridViewTextBoxColumn Nombre;
        private DataGridViewTextBoxColumn IPAddress;
        private DataGridViewTextBoxColumn MACAddress;
        private DataGridViewTextBoxColumn Estado;
        private DataGridViewTextBoxColumn Comentarios;
        private ContextMenuStrip MenuPortero;
        private ToolStripMenuItem MenuVerLog;
        private ToolStripMenuItem MenuLogFichero;
        private ToolStripMenuItem MenuVerVideo;

        /// <summary>
        /// Ventanas de log abiertas desde esta ventana.
        /// </summary>
        private readonly List<FLogPortero2N> ventanasLog = new List<FLogPortero2N>();

        private IContainer components = null;

        public FServicio_Porteros2N()
        {
            this.InitializeComponent();
        }

        #region Porteros

        public void SetTerminal(Portero2N portero2N)
        {
            // Reuses the row whose first cell already holds this TerminalID; otherwise it adds an
            // empty row and takes it by the index that Rows.Add returns. Calling it twice for
            // terminal 7 therefore updates one row instead of adding two.
            DataGridViewRow row = this.BuscarFila(portero2N.TerminalID) ?? this.ListaPorteros.Rows[this.ListaPorteros.Rows.Add()];
            row.Tag = portero2N;
            // Cells are written by index, so this order must match the column order built in
            // InitializeComponent. Cell 0 is also the key that BuscarFila matches on.
            row.Cells[0].Value = portero2N.TerminalID;
            row.Cells[1].Value = portero2N.Nombre;
            row.Cells[2].Value = portero2N.IPAddress;
            row.Cells[3].Value = portero2N.MACAddress;
            // EstadoActivo may be null, and then the Estado cell is left empty.
            row.Cells[4].Value = portero2N.EstadoActivo?.CurrentStatusDescription;
            row.Cells[5].Value = portero2N.Comentarios;
        }

        public void DeletePortero2NByID(int recursoID)
        {
            DataGridViewRow row = this.BuscarFila(recursoID);
            // An ID that has no row is ignored.
            if (row != null)
                this.ListaPorteros.Rows.Remove(row);
        }

        private DataGridViewRow BuscarFila(int terminalID)
        {
            // Equals compares the boxed terminalID with the cell's boxed value, so a row is found
            // only while cell 0 holds an int, as SetTerminal writes it. This is a linear scan, and
            // the first match wins.
            return this.ListaPorteros.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Equals(r.Cells[0].Value, terminalID));
        }

        #endregion

        #region Log

        /// <summary>
        /// Pasa el mensaje a las ventanas de log abiertas sin dirección o con la del mensaje.
        /// </summary>
        public void LogData(FLogPortero2N.TipoMensaje tipo, uint idMensaje, int idTerminal, string direccionIP, string texto)
        {
            // Windows that were closed, or whose EndLog time has passed, are removed before
            // anything is sent. Closed forms are therefore not written to, and the list does not
            // keep growing.
            this.ventanasLog.RemoveAll(v => v.IsDisposed || v.EndLog < DateTime.Now);
            foreach (FLogPortero2N ventana in this.ventanasLog)
            {
                // A window with no DireccionIP receives the messages of every terminal. A window
                // with an address receives only messages whose direccionIP is the same string,
                // compared exactly.
                if (string.IsNullOrEmpty(ventana.DireccionIP) || ventana.DireccionIP == direccionIP)
                    ventana.AddMessage(tipo, direccionIP, idMensaje, texto);
            }
        }

        /// <summary>
        /// Null when no row is current or when the row's Tag is not a Portero2N; in that case the
        /// menu handlers below do nothing.
        /// </summary>
        private Portero2N PorteroSeleccionado => this.ListaPorteros.CurrentRow?.Tag as Portero2N;

        private void VerLog(object sender, EventArgs e)
        {
            // The window is added to ventanasLog so that LogData feeds it, filtered to this
            // intercom's address.
            if (this.PorteroSeleccionado is Portero2N portero)
                this.ventanasLog.Add(new FLogPortero2N(this) { DireccionIP = portero.IPAddress, Text = "Log " + portero.Nombre });
        }

        private void LogFichero(object sender, EventArgs e)
        {
            if (this.PorteroSeleccionado is Portero2N portero)
            {
                // The suggested file name is the intercom's IP address followed by .log.
                using (var dialogo = new SaveFileDialog() { Filter = "Log (*.log)|*.log", FileName = portero.IPAddress + ".log" })
                {
                    // Only a confirmed dialog creates the file-logging window; cancelling adds
                    // nothing. The new window is filtered to this intercom's address, like the
                    // on-screen log.
                    if (dialogo.ShowDialog(this) == DialogResult.OK)
                        this.ventanasLog.Add(new FLogPortero2N(this, true, null, dialogo.FileName) { DireccionIP = portero.IPAddress });
                }
            }
        }

        private void VerVideo(object sender, EventArgs e)
        {
            // The video window is owned by this form but is not tracked in ventanasLog, so LogData
            // never reaches it.
            if (this.PorteroSeleccionado is Portero2N portero)
                new FVideo_Portero2N(portero).Show(this);
        }

        private void SeleccionarFila(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A right click does not move the current row by itself, so the context menu would act
            // on whichever row was current before. Moving CurrentCell to the clicked row first
            // makes PorteroSeleccionado the row under the mouse. RowIndex is -1 on the header row,
            // which is skipped.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
                this.ListaPorteros.CurrentCell = this.ListaPorteros.Rows[e.RowIndex].Cells[1];
        }

        #endregion

        #region Diseñador

        protected override void Dispose(bool disposing)
        {
            // components owns the context menu, which was created with it as its container, so
            // disposing components also disposes the menu.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds six columns in the order SetTerminal indexes them. The grid is read-only, uses
        /// full-row selection and allows no user-added rows, so rows come only from SetTerminal. It
        /// attaches the context menu to the grid and wires CellMouseDown to SeleccionarFila.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.ListaPorteros = new KryptonDataGridView();
            this.TerminalID = new DataGridViewTextBoxColumn() { HeaderText = "ID", Name = "TerminalID", Width = 50 };
            this.Nombre = new DataGridViewTextBoxColumn() { HeaderText = "Nombre", Name = "Nombre", Width = 150 };
            this.IPAddress = new DataGridViewTextBoxColumn() { HeaderText = "Dirección IP", Name = "IPAddress" };
            this.MACAddress = new DataGridViewTextBoxColumn() { HeaderText = "Dirección MAC", Name = "MACAddress", Width = 120 };
            this.Estado = new DataGridViewTextBoxColumn() { HeaderText = "Estado", Name = "Estado", Width = 250 };
            this.Comentarios = new DataGridViewTextBoxColumn() { HeaderText = "Comentarios", Name = "Comentarios", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill };
            this.MenuPortero = new ContextMenuStrip(this.components);
            this.MenuVerLog = new ToolStripMenuItem("Ver log", null, this.VerLog);
            this.MenuLogFichero = new ToolStripMenuItem("Log a fichero...", null, this.LogFichero);
            this.MenuVerVideo = new ToolStripMenuItem("Ver video", null, this.VerVideo);
            ((ISupportInitialize)this.ListaPorteros).BeginInit();
            this.SuspendLayout();
            // 
            // MenuPortero
            // 
            this.MenuPortero.Items.AddRange(new ToolStripItem[] { this.MenuVerLog, this.MenuLogFichero, this.MenuVerVideo });
            this.MenuPortero.Name = "MenuPortero";
            // 
            // ListaPorteros
            // 
            this.ListaPorteros.AllowUserToAddRows = false;
            this.ListaPorteros.AllowUserToDeleteRows = false;
            this.ListaPorteros.AllowUserToResizeRows = false;
            this.ListaPorteros.Columns.AddRange(new DataGridViewColumn[] {
                this.TerminalID,
                this.Nombre,
                this.IPAddress,
                this.MACAddress,
                this.Estado,
                this.Comentarios});
            this.ListaPorteros.ContextMenuStrip = this.MenuPortero;
            this.ListaPorteros.Dock = DockStyle.Fill;
            this.ListaPorteros.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.ListaPorteros.Name = "ListaPorteros";
            this.ListaPorteros.ReadOnly = true;
            this.ListaPorteros.RowHeadersVisible = false;
            this.ListaPorteros.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.ListaPorteros.CellMouseDown += new DataGridViewCellMouseEventHandler(this.SeleccionarFila);
            // 
            // FServicio_Porteros2N
            // 
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 300);
            this.Controls.Add(this.ListaPorteros);
            this.Name = "FServicio_Porteros2N";
            ((ISupportInitialize)this.ListaPorteros).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
