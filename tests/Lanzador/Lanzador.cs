using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace BrivoNia.Lanzador
{
    /// <summary>
    /// Starts the real Program.Main from the exe's own folder and, once FormElecciones is open,
    /// adds the test roots named as arguments (DNIe, FNMT, ACCV) to its goodSHA1Certs. The roots are
    /// read from the stand-ins' folder ($BRIVONIA_STUBS, by default /tmp/brivonia-stubs).
    /// </summary>
    public static class Lanzador
    {
        /// <summary>Adds the test roots of the kinds named to the form's goodSHA1Certs.</summary>
        public static void AnadeRaices(FormElecciones fe, string[] tipos)
        {
            string estado = Environment.GetEnvironmentVariable("BRIVONIA_STUBS") ?? "/tmp/brivonia-stubs";
            foreach (string tipo in tipos)
            {
                X509Certificate2 raiz = new X509Certificate2(Path.Combine(estado, tipo.ToLowerInvariant() + "-root.pem"));
                string sha1 = FormElecciones.ToHex(SHA1.Create().ComputeHash(raiz.RawData)).ToLowerInvariant();
                fe.goodSHA1Certs[sha1] = (FormElecciones.CertType)Enum.Parse(typeof(FormElecciones.CertType), tipo);
            }
        }

        [STAThread]
        static void Main(string[] tipos)
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            EventHandler alAbrir = null;
            alAbrir = (s, e) =>
            {
                FormElecciones fe = Application.OpenForms.OfType<FormElecciones>().FirstOrDefault();
                if (fe == null)
                    return;
                Application.Idle -= alAbrir;
                AnadeRaices(fe, tipos);
            };
            Application.Idle += alAbrir;
            typeof(FormElecciones).Assembly.EntryPoint.Invoke(null, null);
        }
    }
}
