/*
 * A fixed 320 by 80 dialog, centred on screen, with no control box, whose label fills it with the
 * centred text given at construction.
 */
namespace BrivoNia
{
    /// <summary>
    /// Notice shown while a background task runs; the task's end callback closes it.
    /// </summary>
    public class FormAviso : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Label labelAviso;

        public FormAviso(string aviso)
        {
            InitializeComponent();
            labelAviso.Text = aviso;
        }

        private void InitializeComponent()
        {
            this.labelAviso = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelAviso
            // 
            this.labelAviso.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelAviso.Name = "labelAviso";
            this.labelAviso.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // FormAviso
            // 
            this.ClientSize = new System.Drawing.Size(320, 80);
            this.ControlBox = false;
            this.Controls.Add(this.labelAviso);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FormAviso";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Aviso";
            this.ResumeLayout(false);
        }
    }
}
