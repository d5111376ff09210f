// Stand-in for ComponentFactory.Krypton.Toolkit (not served by NuGet): thin subclasses of the WinForms
// controls with the members the service uses.
using System.Drawing;
using System.Windows.Forms;

namespace ComponentFactory.Krypton.Toolkit
{
    public class KryptonDataGridView : DataGridView
    {
    }

    /// <summary>The Values of a Krypton control: its text and image.</summary>
    public class KryptonValues
    {
        private readonly Control control;
        internal KryptonValues(Control control) { this.control = control; }

        public string Text { get => control.Text; set => control.Text = value; }

        public Image Image
        {
            get => (control as ButtonBase)?.Image ?? (control as Label)?.Image;
            set { if (control is ButtonBase b) b.Image = value; else if (control is Label l) l.Image = value; }
        }
    }

    public class KryptonButton : Button
    {
        public KryptonButton() { Values = new KryptonValues(this); TextImageRelation = TextImageRelation.ImageBeforeText; }
        public KryptonValues Values { get; }
    }

    public class KryptonLabel : Label
    {
        public KryptonLabel() { Values = new KryptonValues(this); AutoSize = true; }
        public KryptonValues Values { get; }
    }
}
