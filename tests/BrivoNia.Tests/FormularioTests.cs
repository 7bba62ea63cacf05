/*
 * Drives one FNMT form through its Leave handlers, called directly with the control as sender, to
 * check how each field is corrected and when Firmar becomes enabled. The candidacy is chosen
 * before the date, so the date is the last thing Firmar waits for.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BrivoNia.Tests
{
    /// <summary>The rules of the form that lead to "Firmar", on the form's own handlers.</summary>
    public class FormularioTests
    {
        public FormularioTests()
        {
            Ayuda.Restablece();
        }

        [Fact]
        public void Circunscripcion_fecha_longitudes_y_boton_Firmar()
        {
            Ayuda.EnUI(() =>
            {
                // An FNMT certificate gives no birth date, so the field stays open.
                FormElecciones fe = Ayuda.Formulario("FNMT");
                Ayuda.Llama(fe, "button1_Click", fe, EventArgs.Empty);
                Func<string, TextBox> texto = c => Ayuda.Campo<TextBox>(fe, c);
                ComboBox circ = Ayuda.Campo<ComboBox>(fe, "comboBoxcircunscripcionINE");
                ComboBox cand = Ayuda.Campo<ComboBox>(fe, "comboBoxCandidatura");
                Button firmar = Ayuda.Campo<Button>(fe, "buttonSign");
                Action<object, string> deja = (control, manejador) => Ayuda.Llama(fe, manejador, control, EventArgs.Empty);

                // Lower-case "madr" completes to Madrid when the combo is left, and Madrid's
                // candidacies are then listed.
                circ.Text = "madr";
                deja(circ, "comboBoxcircunscripcionINE_Leave");
                Assert.Equal("Madrid", circ.SelectedItem);
                Assert.Equal(new[] { "PARTIDO DEL AVAL", "UNION VECINAL" }, cand.Items.Cast<string>());
                cand.SelectedIndex = 0;
                Assert.False(firmar.Enabled);

                // 31 February does not exist, so the field is cleared. "5-3-1980" is accepted and
                // rewritten as 05/03/1980.
                texto("textBoxFNac").Text = "31/02/1980";
                deja(texto("textBoxFNac"), "textBoxFNac_Leave");
                Assert.Equal("", texto("textBoxFNac").Text);
                Assert.False(firmar.Enabled);
                texto("textBoxFNac").Text = "5-3-1980";
                deja(texto("textBoxFNac"), "textBoxFNac_Leave");
                Assert.Equal("05/03/1980", texto("textBoxFNac").Text);
                Assert.True(firmar.Enabled);

                // The name is cut to 20 characters: "MARIA DE LAS MERCEDES" has 21 and loses its
                // final S. The first surname is cut to 25.
                texto("textBoxNombre").Text = "MARIA DE LAS MERCEDES";
                deja(texto("textBoxNombre"), "textBoxGeneric_Leave");
                Assert.Equal("MARIA DE LAS MERCEDE", texto("textBoxNombre").Text);
                texto("textBoxApellido1").Text = new string('A', 30);
                deja(texto("textBoxApellido1"), "textBoxGeneric_Leave");
                Assert.Equal(25, texto("textBoxApellido1").Text.Length);
            });
        }
    }
}
