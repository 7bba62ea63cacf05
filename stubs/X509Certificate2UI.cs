// Stand-in for System.Security.Cryptography.X509Certificates.X509Certificate2UI, whose
// SelectFromCollection Mono does not implement (it throws NotImplementedException). Compiled into
// BrivoNia only where the OS is not Windows (see BrivoNia.csproj): a plain dialog listing the
// certificates by subject; OK returns the chosen one in a collection, Cancel an empty collection.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace BrivoNia
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            X509Certificate2Collection elegidos = new X509Certificate2Collection();
            using (Form dialogo = new Form())
            {
                ListBox lista = new ListBox() { Dock = DockStyle.Fill };
                foreach (X509Certificate2 cert in certificates)
                    lista.Items.Add(cert.Subject);
                lista.SelectedIndex = 0;
                Button aceptar = new Button() { Text = "Aceptar", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Button cancelar = new Button() { Text = "Cancelar", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                dialogo.Controls.AddRange(new Control[] { lista, new Label() { Text = message, Dock = DockStyle.Top }, aceptar, cancelar });
                dialogo.Text = title;
                dialogo.AcceptButton = aceptar;
                dialogo.CancelButton = cancelar;
                dialogo.StartPosition = FormStartPosition.CenterScreen;
                if (dialogo.ShowDialog(Control.FromHandle(hwndParent)) == DialogResult.OK)
                    elegidos.Add(certificates[lista.SelectedIndex]);
            }
            return elegidos;
        }
    }
}
