/*
 * Drives start-up on the UI thread through the Ayuda helpers. It covers the served candidacy list
 * and its rules, the local list when the server is off, the exit when the list has no
 * constituency, and the defaults and locks that config.xml puts on the form. One test instead
 * checks the order of the background worker's posts, using a synchronization context that queues
 * them. Every test starts from Ayuda.Restablece. The tests that switch StandIns off switch them
 * back on in finally, so later tests see the server again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrivoNia.Tests
{
    /// <summary>Start: settings from config.xml, the party list and the main window.</summary>
    public class ArranqueTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one and each test
        /// starts from the state Restablece sets.
        /// </summary>
        public ArranqueTests()
        {
            Ayuda.Restablece();
        }

        [Fact]
        public void Arranque_carga_la_lista_del_servidor_con_sus_reglas_y_abre_la_ventana()
        {
            // The rules expected below work out like this. " Madrid " is trimmed and merged with
            // Madrid. The second Madrid block is ignored, so TRES never appears. The repeated UNO
            // and the blank names are dropped together with their emails. Soria has no named
            // candidacy left, so it is not listed.
            Ayuda.ListaServida(@"<listaCandidaturas><eleccion>
  <candidaturasCircunscripcion><circunscripcion> Madrid </circunscripcion>
    <candidatura><nombre>UNO</nombre></candidatura>
    <candidatura><nombre>UNO</nombre><email>repetido@uno.example</email></candidatura>
    <candidatura><nombre> </nombre><email>sin@nombre.example</email></candidatura>
    <candidatura><nombre>DOS</nombre><email>primero@dos.example</email></candidatura>
  </candidaturasCircunscripcion>
  <candidaturasCircunscripcion><circunscripcion>Madrid</circunscripcion>
    <candidatura><nombre>TRES</nombre></candidatura>
  </candidaturasCircunscripcion>
  <candidaturasCircunscripcion><circunscripcion>Sevilla</circunscripcion>
    <candidatura><nombre>DOS</nombre><email>segundo@dos.example</email></candidatura>
    <candidatura><nombre>UNO</nombre><email>sevilla@uno.example</email></candidatura>
  </candidaturasCircunscripcion>
  <candidaturasCircunscripcion><circunscripcion>Soria</circunscripcion>
    <candidatura><nombre></nombre></candidatura>
  </candidaturasCircunscripcion>
</eleccion></listaCandidaturas>");
            string titulo = null;
            object[] circunscripciones = null;
            List<string> partidos = null;
            List<string> mensajes = Ayuda.EnUI(() =>
            {
                // Arranca runs first, so the form is built after the list is loaded.
                Ayuda.Arranca();
                partidos = new List<string>(Program.partidos);
                using (FormElecciones fe = new FormElecciones())
                {
                    titulo = fe.Text;
                    ComboBox circ = Ayuda.Campo<ComboBox>(fe, "comboBoxcircunscripcionINE");
                    // The items are copied out before the using block disposes the form.
                    circunscripciones = new object[circ.Items.Count];
                    circ.Items.CopyTo(circunscripciones, 0);
                }
            });

            Assert.Empty(mensajes);
            Assert.Equal("MelrotorSign BrivoNia v1.0", titulo);
            Assert.Equal(new object[] { "Madrid", "Sevilla" }, circunscripciones);
            Assert.Equal(new[] { "UNO", "DOS" }, partidos);
            Assert.Equal(new[] { "UNO", "DOS" }, Program.partidosCircunscripcion["Madrid"]);
            Assert.Equal(new[] { "DOS", "UNO" }, Program.partidosCircunscripcion["Sevilla"]);
            Assert.Equal(2, Program.partidosCircunscripcion.Count);
            // Each party keeps the first email found in an entry that was kept. DOS keeps Madrid's
            // primero. UNO's first kept entry has no email, so Sevilla's address fills it, and the
            // dropped repetido never counts.
            Assert.Equal("primero@dos.example", Program.partidosEmail["DOS"]);
            Assert.Equal("sevilla@uno.example", Program.partidosEmail["UNO"]);
        }

        [Fact]
        public void Sin_servidor_se_avisa_y_se_usa_la_lista_local()
        {
            // Switches the server off, so start-up must fall back on the local list; finally turns
            // it back on for later tests.
            Ayuda.StandIns(false);
            try
            {
                List<string> mensajes = Ayuda.EnUI(Ayuda.Arranca);
                Assert.Equal(new[] { "No se pudo acceder al listado en red. Usando listado local." }, mensajes);
                // The keys are compared as a sorted set, so only which keys exist matters, not the
                // order the local list gives them.
                Assert.Equal(new[] { "Madrid", "Sevilla", "Valencia/València" }, new SortedSet<string>(Program.partidosCircunscripcion.Keys));
                Assert.Equal("avales@partido-aval.example", Program.partidosEmail["PARTIDO DEL AVAL"]);
            }
            finally
            {
                Ayuda.StandIns(true);
            }
        }

        /// <summary>Keeps what is posted to it, to run it later on the test's thread.</summary>
        class Cola : SynchronizationContext
        {
            public readonly BlockingCollection<Action> envios = new BlockingCollection<Action>();
            /// <summary>
            /// Post only queues the callback. Nothing runs until the test takes it out, so the test
            /// sees every post before it handles any.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { envios.Add(() => d(state)); }
        }

        [Fact]
        public void El_trabajador_entrega_cada_aviso_con_los_suyos()
        {
            // The worker that downloads the list: two notices, both sent before either is handled.
            Cola cola = new Cola();
            List<int> recibidos = new List<int>();
            Action<int> anota = recibidos.Add;
            SynchronizationContext antes = SynchronizationContext.Current;
            // The context is installed only around the worker's construction and Run, so whatever
            // it posts lands in cola. It is restored at once so later code on this thread is
            // unaffected.
            SynchronizationContext.SetSynchronizationContext(cola);
            // Three posts are expected: the two Notify calls, then the end callback.
            new MyBackgroundWorker2(my => { my.Notify(anota, 1); my.Notify(anota, 2); }, my => recibidos.Add(0)).Run();
            SynchronizationContext.SetSynchronizationContext(antes);
            List<Action> envios = new List<Action>();
            Action envio;
            // Each take waits up to 10 seconds, so a missing post ends the loop and fails the
            // assert instead of hanging the test.
            while (envios.Count < 3 && cola.envios.TryTake(out envio, 10000))
                envios.Add(envio);
            // Handling starts only once all three are queued. Running them in queue order should
            // give 1, 2, then the end callback's 0.
            envios.ForEach(e => e());
            Assert.Equal(new[] { 1, 2, 0 }, recibidos);
        }

        [Fact]
        public void Lista_sin_circunscripciones_termina_con_codigo_5()
        {
            Ayuda.ListaServida("<listaCandidaturas><eleccion/></listaCandidaturas>");
            // With an election that has no constituency the program must end with exit code 5;
            // Ayuda.Aceptar is passed for any dialog it shows.
            Assert.Equal(5, Ayuda.Programa("BrivoNia.exe", "", Ayuda.Aceptar));
        }

        [Fact]
        public void Config_xml_da_los_valores_y_bloqueos_del_formulario()
        {
            Configuration sinFichero = null;
            ComboBox circ = null, elecciones = null, cand = null;
            string[] candidaturas = null;
            object elegida = null, trasCambio = null;
            bool firmar = false;
            Ayuda.EnUI(() =>
            {
                // StartConfig runs before config.xml exists, so sinFichero holds the built-in
                // defaults: timestamping on and no default constituency.
                Ayuda.Llama(typeof(Program), "StartConfig");
                sinFichero = Properties.Settings.Default.Configuration;
                // LockElecciones is "0", which reads as false, so only the constituency and
                // candidacy combos end up locked.
                File.WriteAllText(Path.Combine(Ayuda.Carpeta, "config.xml"), @"<?xml version=""1.0"" encoding=""utf-8""?>
<settings>
  <setting name=""Configuration"">
    <struct name=""BrivoNia.Configuration"">
      <field name=""DefaultINE"">Madrid</field>
      <field name=""LockINE"">true</field>
      <field name=""DefaultCandidatura"">PARTIDO DEL AVAL</field>
      <field name=""LockCandidatura"">true</field>
      <field name=""DefaultElecciones"">SENADO</field>
      <field name=""LockElecciones"">0</field>
      <field name=""useTimeStamp"">false</field>
    </struct>
  </setting>
</settings>");
                FormElecciones fe = Ayuda.Formulario("DNIe");
                // With every default set, finding the certificate is all that "Firmar" waits for.
                Ayuda.Llama(fe, "button1_Click", fe, EventArgs.Empty);
                firmar = Ayuda.Campo<Button>(fe, "buttonSign").Enabled;
                circ = Ayuda.Campo<ComboBox>(fe, "comboBoxcircunscripcionINE");
                elecciones = Ayuda.Campo<ComboBox>(fe, "comboBoxtipoelecciones");
                cand = Ayuda.Campo<ComboBox>(fe, "comboBoxCandidatura");
                candidaturas = new string[cand.Items.Count];
                cand.Items.CopyTo(candidaturas, 0);
                elegida = cand.SelectedItem;
                // The candidacy stays chosen in another constituency where it runs, and only there.
                circ.SelectedItem = "Valencia/València";
                trasCambio = cand.SelectedItem;
                circ.SelectedItem = "Sevilla";
            });

            Assert.True(sinFichero.useTimeStamp);
            Assert.Null(sinFichero.DefaultINE);
            // By the end the settings hold the file's false, not the default true.
            Assert.False(Properties.Settings.Default.Configuration.useTimeStamp);
            Assert.False(circ.Enabled);
            Assert.Equal("SENADO", elecciones.SelectedItem);
            Assert.True(elecciones.Enabled);
            Assert.Equal(new[] { "PARTIDO DEL AVAL", "UNION VECINAL" }, candidaturas);
            Assert.Equal("PARTIDO DEL AVAL", elegida);
            Assert.True(firmar);
            Assert.False(cand.Enabled);
            Assert.Equal("PARTIDO DEL AVAL", trasCambio);
            Assert.Null(cand.SelectedItem);
        }
    }
}
