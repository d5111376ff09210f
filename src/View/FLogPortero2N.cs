/*
 * Shows messages, each tagged with a type, an IP address and a numeric id, either in a read-only
 * grid window or as lines appended to a text file. The output mode is chosen once, at
 * construction. The constructor stores the mode and the file name before building the controls. It
 * opens the window, owned by the given parent, only when file output is off. AddMessage routes
 * each message to the grid helper or to WriteToFileLog.
 */
namespace Servicio_Porteros2N.View
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Windows.Forms;
    using ComponentFactory.Krypton.Toolkit;
    using Servicio_Porteros2N.Tools;

    public class FLogPortero2N : Form
    {
        public KryptonDataGridView ListaMensajes;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private DataGridViewTextBoxColumn IPAddress;
        private DataGridViewTextBoxColumn Fecha;
        private DataGridViewTextBoxColumn IdMensaje;
        private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;

        private IContainer components = null;

        public FLogPortero2N(FServicio_Porteros2N vPadre,
            bool toFile = false,
            DateTime? endLog = null,
            string filename = null)
        {
            //To file
            this.ToFile = toFile;
            this.EndLog = endLog;
            this.NombreFichero = filename;

            this.InitializeComponent();

            // In file mode the form is never shown and acts only as a writer, so NombreFichero
            // must then hold a usable path.
            if (!this.ToFile)
                this.Show(vPadre);

        }

        public string DireccionIP { get; set; }

        public bool ToFile { get; }

        public DateTime? EndLog { get; }

        public string NombreFichero { get; }


        /// <summary>
        /// The limit is passed to the grid helper with each on-screen message, and file output does
        /// not use it.
        /// </summary>
        public int MaxMessageCount { get; set; } = 500;

        #region Añadir Mensaje

        public void AddMessage(TipoMensaje tipo, string direccionIP, uint idMensaje, string texto)
        {
            if (this.ToFile)
            {
                this.WriteToFileLog(tipo, direccionIP, idMensaje, texto);
            }
            else
            {
                this.ListaMensajes.AddMessage(tipo, direccionIP, idMensaje, texto, this.MaxMessageCount);
            }
        }

        private void WriteToFileLog(TipoMensaje tipo, string direccionIP, uint idMensaje, string texto)
        {
            // The file is opened in append mode and reopened for every message, so earlier lines
            // are kept.
            using (var streamLog = new StreamWriter(this.NombreFichero, true))
            {
                // DES is written only for values outside the three named TipoMensaje members.
                var tipo_text = "DES";
                switch (tipo)
                {
                    case TipoMensaje.Error: tipo_text = "ERR"; break;
                    case TipoMensaje.Informacion: tipo_text = "INF"; break;
                    case TipoMensaje.Atencion: tipo_text = "ATT"; break;
                    default: break;
                }

                // The timestamp is 15 local-time digits, running from a two-digit year down to
                // milliseconds. The id is written as eight uppercase hex digits, so 255 becomes
                // 000000FF.
                streamLog.WriteLine(tipo_text + ";" + direccionIP + ";" + DateTime.Now.ToString("yyMMddHHmmssfff") + ";" + idMensaje.ToString("X8") + ";" + texto);
                streamLog.Flush();
                streamLog.Close();
            }
        }

        #endregion

        #region Diseñador

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only the IPAddress, Fecha, IdMensaje and dataGridViewTextBoxColumn1 columns are added to
        /// the grid, in that order.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(FLogPortero2N));
            this.ListaMensajes = new KryptonDataGridView();
            this.dataGridViewTextBoxColumn2 = new DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn3 = new DataGridViewTextBoxColumn();
            this.IPAddress = new DataGridViewTextBoxColumn();
            this.Fecha = new DataGridViewTextBoxColumn();
            this.IdMensaje = new DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)this.ListaMensajes).BeginInit();
            this.SuspendLayout();
            // 
            // ListaMensajes
            // 
            this.ListaMensajes.AllowUserToAddRows = false;
            this.ListaMensajes.AllowUserToDeleteRows = false;
            this.ListaMensajes.AllowUserToOrderColumns = true;
            this.ListaMensajes.AllowUserToResizeRows = false;
            this.ListaMensajes.Columns.AddRange(new DataGridViewColumn[] {
                this.IPAddress,
                this.Fecha,
                this.IdMensaje,
                this.dataGridViewTextBoxColumn1});
            resources.ApplyResources(this.ListaMensajes, "ListaMensajes");
            this.ListaMensajes.EditMode = DataGridViewEditMode.EditProgrammatically;
            this.ListaMensajes.Name = "ListaMensajes";
            this.ListaMensajes.ReadOnly = true;
            this.ListaMensajes.RowHeadersVisible = false;
            this.ListaMensajes.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // 
            // dataGridViewTextBoxColumn2
            // 
            resources.ApplyResources(this.dataGridViewTextBoxColumn2, "dataGridViewTextBoxColumn2");
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            // 
            // dataGridViewTextBoxColumn3
            // 
            this.dataGridViewTextBoxColumn3.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.dataGridViewTextBoxColumn3, "dataGridViewTextBoxColumn3");
            this.dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
            // 
            // IPAddress
            // 
            resources.ApplyResources(this.IPAddress, "IPAddress");
            this.IPAddress.Name = "IPAddress";
            this.IPAddress.ReadOnly = true;
            // 
            // Fecha
            // 
            resources.ApplyResources(this.Fecha, "Fecha");
            this.Fecha.Name = "Fecha";
            this.Fecha.ReadOnly = true;
            // 
            // IdMensaje
            // 
            resources.ApplyResources(this.IdMensaje, "IdMensaje");
            this.IdMensaje.Name = "IdMensaje";
            this.IdMensaje.ReadOnly = true;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.dataGridViewTextBoxColumn1, "dataGridViewTextBoxColumn1");
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.ReadOnly = true;
            // 
            // FLogPortero2N
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.ListaMensajes);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FLogPortero2N";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            ((ISupportInitialize)this.ListaMensajes).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        #region Enum

        /// <summary>
        /// In the file log these values are written as ERR, ATT and INF.
        /// </summary>
        public enum TipoMensaje
        {
            Error,
            Atencion,
            Informacion
        }

        #endregion
    }
}
