/*
 * Exercises certificate search on FormElecciones with the certificates Ayuda places in the store.
 * Busca builds a form that accepts the given kinds, clicks the search button on the UI thread and
 * returns the messages. Datos reads back the five identity fields the search fills. Other tests
 * call the form's type checks and ParseApellidos directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Org.BouncyCastle.X509;
using Xunit;

namespace BrivoNia.Tests
{
    /// <summary>"Buscar certificado" with the stand-in script's certificates in Mono's store.</summary>
    public class CertificadoTests
    {
        const string Introduzca = "Introduzca su DNIe o certificado equivalente.";
        const string NoValido = "No se pudo encontrar un certificado válido.";

        public CertificadoTests()
        {
            Ayuda.Restablece();
        }

        /// <summary>Clicks "Buscar certificado" on a form accepting the kinds named; returns its messages.</summary>
        static List<string> Busca(out FormElecciones fe, string[] tipos, Action<Form> dialogo = null)
        {
            // f is set inside the lambda and copied to the out parameter afterwards, because C#
            // does not let a lambda capture an out parameter.
            FormElecciones f = null;
            List<string> mensajes = Ayuda.EnUI(() =>
            {
                f = Ayuda.Formulario(tipos);
                Ayuda.Llama(f, "button1_Click", f, EventArgs.Empty);
            }, dialogo);
            fe = f;
            return mensajes;
        }

        static string[] Datos(FormElecciones fe)
        {
            // The order is first name, both surnames, ID, then birth date; the arrays asserted
            // below follow it.
            return new[] { "textBoxNombre", "textBoxApellido1", "textBoxApellido2", "textBoxID", "textBoxFNac" }
                .Select(c => Ayuda.Campo<TextBox>(fe, c).Text).ToArray();
        }

        [Fact]
        public void Un_DNIe_rellena_el_formulario_y_bloquea_ID_y_fecha()
        {
            FormElecciones fe;
            // The DNIe signer whose signature was altered is not offered beside it.
            Assert.Equal(new[] { Introduzca }, Busca(out fe, new[] { "DNIe" }, d => d.DialogResult = DialogResult.Cancel));

            Assert.Equal(new[] { "JUAN", "GARCIA", "LOPEZ", "12345678Z", "05/03/1980" }, Datos(fe));
            Assert.True(Ayuda.Campo<TextBox>(fe, "textBoxID").ReadOnly);
            Assert.False(Ayuda.Campo<TextBox>(fe, "textBoxFNac").Enabled);
            Assert.Equal(0, Ayuda.Campo<ComboBox>(fe, "comboBoxTipoID").SelectedIndex);
            Assert.True(fe.certSelected.HasPrivateKey);
        }

        [Fact]
        public void FNMT_y_ACCV_rellenan_sus_campos()
        {
            FormElecciones fe;
            Busca(out fe, new[] { "FNMT" });
            // FNMT and ACCV certificates give no birth date, so that field stays empty and, for
            // FNMT, editable.
            Assert.Equal(new[] { "MARIA", "PEREZ", "DE LA FUENTE", "87654321X", "" }, Datos(fe));
            Assert.True(Ayuda.Campo<TextBox>(fe, "textBoxFNac").Enabled);
            Busca(out fe, new[] { "ACCV" });
            Assert.Equal(new[] { "ANA", "MARTIN", "RUIZ", "11223344B", "" }, Datos(fe));
            // A foreign resident's NIE keeps its letter, which counts in the control letter.
            Assert.Equal("Y1234567X", Ayuda.Llama(fe, "CorrigeDNI", "Y1234567"));
        }

        [Fact]
        public void Bajo_una_raiz_desconocida_no_hay_certificado()
        {
            FormElecciones fe;
            // When no kind is accepted, no certificate matches, so the second message follows and
            // nothing is filled.
            Assert.Equal(new[] { Introduzca, NoValido }, Busca(out fe, new string[0]));
            Assert.Equal("", Ayuda.Campo<TextBox>(fe, "textBoxNombre").Text);
        }

        [Theory]
        [InlineData("checkDNIe", "dnie_sin_norepudio")]
        [InlineData("checkFNMT", "fnmt_incompleto")]
        [InlineData("checkFNMT", "fnmt_sin_nombre")]
        [InlineData("checkACCV", "accv_politica_ajena")]
        public void Se_rechaza_el_certificado_que_no_tiene_la_forma_de_su_tipo(string comprobacion, string certificado)
        {
            // Each case loads a certificate from Ayuda.Estado that breaks one rule of its kind. It
            // calls that kind's check with the certificate and a null second argument, and the
            // check must return false.
            X509Certificate cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(Ayuda.Estado, certificado + ".pem")));
            object aceptado = null;
            Ayuda.EnUI(() => aceptado = Ayuda.Llama(Ayuda.Formulario(), comprobacion, cert, null));
            Assert.Equal(false, aceptado);
        }

        [Fact]
        public void ParseApellidos_agrupa_los_apellidos_compuestos()
        {
            // Particles such as de, del and de la stay with the word after them, and a doubled
            // space is ignored. Without particles, only the last word is the second surname.
            // Missing surnames come back empty, never null.
            Assert.Equal(new[] { "de la Fuente", "Garcia" }, ParseApellidos.Parse("de la Fuente Garcia"));
            Assert.Equal(new[] { "del Campo", "de la Vega" }, ParseApellidos.Parse("del  Campo de la Vega"));
            Assert.Equal(new[] { "Garcia Lopez", "Perez" }, ParseApellidos.Parse("Garcia Lopez Perez"));
            Assert.Equal(new[] { "Garcia", "" }, ParseApellidos.Parse("Garcia"));
            Assert.Equal(new[] { "", "" }, ParseApellidos.Parse(""));
        }

        [Fact]
        public void Con_varios_certificados_se_elige_en_el_dialogo_o_se_cancela()
        {
            string[] tipos = { "DNIe", "FNMT", "ACCV" };
            List<string> listados = null;
            FormElecciones fe;
            Busca(out fe, tipos, d =>
            {
                // Single throws unless the chooser has exactly one list box.
                ListBox lista = d.Controls.OfType<ListBox>().Single();
                listados = lista.Items.Cast<string>().ToList();
                // Picks the FNMT holder by surname, so MARIA is expected in the name field.
                lista.SelectedIndex = listados.FindIndex(s => s.Contains("PEREZ"));
                d.DialogResult = DialogResult.OK;
            });
            Assert.Equal(3, listados.Count);
            Assert.Equal("MARIA", Ayuda.Campo<TextBox>(fe, "textBoxNombre").Text);

            // Cancelling the chooser leaves no certificate, so both messages appear.
            Assert.Equal(new[] { Introduzca, NoValido }, Busca(out fe, tipos, d => d.DialogResult = DialogResult.Cancel));
        }
    }
}
