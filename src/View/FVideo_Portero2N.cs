#pragma warning disable CS0618 // Type or member is obsolete

namespace Servicio_Porteros2N.View {
  using PAComun.Clases;
  using PAComun.ConfiguracionRecursosXML;
  using PGNucleo;
  using PGNucleo.Properties;
  using Servicio_Porteros2N.Eventos;
  using Servicio_Porteros2N.Model;
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.Drawing;
  using System.IO;
  using System.Windows.Forms;
  using Vlc.DotNet.Forms;

  public class FVideo_Portero2N : Form {
    private readonly Portero2N portero2N;
    private VlcControl vlcControl;
    private Panel panel1;
    private Panel panel2;

    private ComponentFactory.Krypton.Toolkit.KryptonButton BtnColgar;
    private ComponentFactory.Krypton.Toolkit.KryptonLabel LabelMAC;
    private ComponentFactory.Krypton.Toolkit.KryptonLabel LabelDireccionIP;
    private ComponentFactory.Krypton.Toolkit.KryptonButton BtnAbrir;

    /// <summary>
    /// Variable del diseñador necesaria.
    /// </summary>
    private IContainer components = null;

    /// <summary>
    /// The designer setup runs before the unit is stored, which works because the Load handler that
    /// reads the unit only fires later, when the form is shown.
    /// </summary>
    public FVideo_Portero2N(Portero2N portero2N) {
      this.InitializeComponent();
      this.portero2N = portero2N;
    }

    private void BtnAbrirPuerta(object sender, EventArgs e) => this.AbrirPuerta();

    private void FVideo_Portero_Load(object sender, EventArgs e) {
      try {
        // Puesta de imagenes y visibilidad de botones
        this.BtnAbrir.Values.Image = PGUtilidades.GenerarBitmapDeImagen(Resources.AbrirPuerta, new Size(30, 30));
        this.BtnColgar.Values.Image = PGUtilidades.GenerarBitmapDeImagen(Resources.ColgarLlamada, new Size(30, 30));
        BtnAbrir.Visible = true;
        this.Text = this.portero2N.IPAddress;

        this.LabelDireccionIP.Text = ("Direccion IP: " + this.portero2N.IPAddress);
        this.LabelMAC.Text = ("Direccion MAC: " + this.portero2N.MACAddress);

        // Per-media option that sets VLC's network cache to 1 ms, so the picture stays close to
        // live at the cost of buffering.
        string[] options = new string[] { ":network-caching=1" };

        // Carga las librerias de VLC
        string programFilesPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        @"VideoLAN\VLC"
        );

        // The player is created here rather than in the designer, and BeginInit and EndInit
        // bracket the setting of its library folder and player options.
        this.vlcControl = new VlcControl();
        this.vlcControl.BeginInit();
        this.vlcControl.Dock = DockStyle.Fill;
        // The folder is resolved from the ProgramFiles special folder of the running process.
        this.vlcControl.VlcLibDirectory = new DirectoryInfo(programFilesPath);
        this.vlcControl.VlcMediaplayerOptions = new string[] { "--quiet", "--http-continuous" };
        this.vlcControl.EndInit();
        this.Controls.Add(this.vlcControl);
        // Arranca la reproduccion del portero 2N
        string direccion = "rtsp://" + this.portero2N.IPAddress + ":554/mpeg4_stream";
        this.vlcControl.Play(new Uri(direccion), options);
      } catch(Exception ex) {
        PGMessageBox.Avisar(ex.Message, "Error cargando video");
      }
    }

    public void AbrirPuerta() {
      try {
        Evento2N evento = new Evento2N() {
          Accion = Evento2N.TipoAccion.Open,
          IdTerminales = new List<int>() { this.portero2N.TerminalID }
        };
        // The door is opened by the server acting on this event.
        PGFContenedorCliente.IContenedorCliente.EnviarEventoAlServidor(evento);
      } catch(Exception ex) {
        PGMessageBox.Avisar(ex.Message, "Error abriendo puerta");
      }
    }

    private void BtnClose(object sender, EventArgs e) {
      // Playback is stopped before the player is disposed, and the form is closed last.
      this.vlcControl.Stop();
      this.vlcControl.Dispose();
      this.Close();
    }

    protected override void Dispose(bool disposing) {
      if(disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region C&oacute;digo generado por el Dise&ntilde;ador de Windows Forms
    /// <summary>
    /// M&eacute;todo necesario para admitir el Dise&ntilde;ador. No se puede modificar
    /// el contenido de este m&eacute;todo con el editor de c&oacute;digo.
    /// </summary>
    private void InitializeComponent() {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(FVideo_Portero2N));
      this.panel1 = new Panel();
      this.BtnColgar = new ComponentFactory.Krypton.Toolkit.KryptonButton();
      this.BtnAbrir = new ComponentFactory.Krypton.Toolkit.KryptonButton();
      this.panel2 = new Panel();
      this.LabelMAC = new ComponentFactory.Krypton.Toolkit.KryptonLabel();
      this.LabelDireccionIP = new ComponentFactory.Krypton.Toolkit.KryptonLabel();
      this.panel1.SuspendLayout();
      this.panel2.SuspendLayout();
      this.SuspendLayout();
      // 
      // panel1
      // 
      this.panel1.BackColor = SystemColors.GradientActiveCaption;
      this.panel1.Controls.Add(this.BtnColgar);
      this.panel1.Controls.Add(this.BtnAbrir);
      resources.ApplyResources(this.panel1, "panel1");
      this.panel1.Name = "panel1";
      // 
      // _BCancelar1
      // 
      resources.ApplyResources(this.BtnColgar, "_BCancelar1");
      this.BtnColgar.DialogResult = DialogResult.Cancel;
      this.BtnColgar.Name = "_BCancelar1";
      this.BtnColgar.Values.Text = resources.GetString("_BCancelar1.Values.Text");
      this.BtnColgar.Click += new EventHandler(this.BtnClose);
      // 
      // _BAceptar
      // 
      resources.ApplyResources(this.BtnAbrir, "_BAceptar");
      this.BtnAbrir.Name = "_BAceptar";
      this.BtnAbrir.Values.Text = resources.GetString("_BAceptar.Values.Text");
      this.BtnAbrir.Click += new EventHandler(this.BtnAbrirPuerta);
      // 
      // panel2
      // 
      this.panel2.BackColor = SystemColors.GradientActiveCaption;
      this.panel2.Controls.Add(this.LabelMAC);
      this.panel2.Controls.Add(this.LabelDireccionIP);
      resources.ApplyResources(this.panel2, "panel2");
      this.panel2.Name = "panel2";
      // 
      // LabelIP
      // 
      resources.ApplyResources(this.LabelMAC, "LabelIP");
      this.LabelMAC.Name = "LabelIP";
      this.LabelMAC.Values.Text = resources.GetString("LabelIP.Values.Text");
      // 
      // LabelNombre
      // 
      resources.ApplyResources(this.LabelDireccionIP, "LabelNombre");
      this.LabelDireccionIP.Name = "LabelNombre";
      this.LabelDireccionIP.Values.Text = resources.GetString("LabelNombre.Values.Text");
      // 
      // FVideo_Portero2N
      // 
      resources.ApplyResources(this, "$this");
      this.AutoScaleMode = AutoScaleMode.Font;
      this.BackColor = SystemColors.GradientActiveCaption;
      this.Controls.Add(this.panel2);
      this.Controls.Add(this.panel1);
      this.Name = "FVideo_Portero2N";
      this.Load += new EventHandler(this.FVideo_Portero_Load);
      this.panel1.ResumeLayout(false);
      this.panel2.ResumeLayout(false);
      this.panel2.PerformLayout();
      this.ResumeLayout(false);
    }
    #endregion
  }
}
