/*
 * Starts the WinForms application by loading stored settings, building the candidacy lists from
 * XML, and then showing FormElecciones. The list is first downloaded on a MyBackgroundWorker2
 * while a FormAviso runs its own message loop; the worker's end callback closes that form, which
 * returns control to LeePartidos. If the download fails, participantes.xml beside the executable
 * is read instead. Parsed results go into three public static collections, and any failure while
 * loading ends the process with exit code 5.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.Cmp;

namespace BrivoNia
{
    static class Program
    {

        /// <summary>
        /// Every distinct candidatura name, in the order first met across all circunscripcion
        /// blocks.
        /// </summary>
        public static List<string> partidos;
        /// <summary>
        /// circunscripcion name mapped to its distinct candidatura names; a block with no named
        /// candidatura is left out.
        /// </summary>
        public static Dictionary<string, List<string>> partidosCircunscripcion;
        /// <summary>
        /// candidatura name mapped to the first non-empty email found for it.
        /// </summary>
        public static Dictionary<string, string> partidosEmail;

        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            //comenzamos!
            StartConfig();
            // Runs before the main form because it fills the static collections and may end the
            // process.
            LeePartidos();
            FormElecciones fe = new FormElecciones();
            Application.Run(fe);
        }

        #region partidos

        private static void StartConfig()
        {
            CustomXmlSettingsProvider.SetConfigurationPath(Properties.Settings.Default, "config.xml", CustomXmlSettingsProvider.FolderType.APPLICATION);
            if (Properties.Settings.Default.Configuration == null) // No hay configuracion
            {
                // Guarantees a non-null Configuration, with its field defaults, when none was
                // stored.
                Properties.Settings.Default.Configuration = new Configuration();
            }
        }

        private static void LeePartidos()
        {
            try
            {
                string strExeFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string parentDir = Directory.GetParent(strExeFilePath).FullName;

                MemoryStream ms = null;
                FormAviso aviso = new FormAviso("Descargando listado de partidos");
                // ms is written on the worker thread and read only after Application.Run(aviso)
                // returns, which happens once the end callback has closed aviso.
                MyBackgroundWorker2 back = new MyBackgroundWorker2((MyBackgroundWorker2 my) => {
                    ms = getParticipantesRed();
                },
                (MyBackgroundWorker2 my) =>
                {
                    aviso.Close();
                    aviso.Dispose();
                });
                back.Run();
                // Blocks here on aviso's message loop; the worker's completion is handled while
                // this loop runs.
                Application.Run(aviso);
                Stream xmlread;
                if (ms != null)
                    xmlread = ms;
                else
                {
                    MessageBox.Show("No se pudo acceder al listado en red. Usando listado local.");
                    // Fallback to the file in the executable's own folder; if it is missing, the
                    // exception reaches the outer catch and the process exits with code 5.
                    xmlread = new FileStream(parentDir + "\\participantes.xml", FileMode.Open, FileAccess.Read);
                }                    
                XmlDocument doc = new XmlDocument();
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreWhitespace = true;
                XmlParserContext context = new XmlParserContext(null, null, "", System.Xml.XmlSpace.Preserve);
                XmlReader reader = XmlReader.Create(xmlread, settings, context);
                
                if (reader == null) return;
                doc.Load(reader);
                // Each matching node holds one circunscripcion and its candidatura entries;
                // finding no matches counts as a load error.
                XmlNodeList nl = doc.SelectNodes("/listaCandidaturas/eleccion/candidaturasCircunscripcion");
                if (nl.Count == 0)
                    throw (new Exception());

                partidos = new List<string>();
                partidosCircunscripcion = new Dictionary<string, List<string>>();
                partidosEmail = new Dictionary<string, string>();
                foreach (XmlNode cN in nl)
                {
                    XmlNode circel = cN.SelectSingleNode("./circunscripcion");
                    if (circel!=null && circel.InnerText!=null)
                    {
                        string circname = circel.InnerText.Trim();
                        // Only the first block with a given name is kept, but a name is registered
                        // only once it has a candidatura, so a later block can still be used if an
                        // earlier block with that name had none.
                        if (partidosCircunscripcion.ContainsKey(circname))
                            continue; //¿esto pasara alguna vez?, circunscripiciones duplicadas

                        List<string> cp = new List<string>();                        
                        XmlNodeList xl = cN.SelectNodes("./candidatura");
                        if (xl!=null && xl.Count!=0) 
                        {
                            foreach(XmlNode pN in xl)
                            {
                                XmlNode nN = pN.SelectSingleNode("./nombre");
                                if (nN != null && nN.InnerText != null)
                                {
                                    string partidoname = nN.InnerText.Trim();
                                    if (partidoname == "")
                                        continue; //Candidatura (partido normalmente) sin nombre

                                    // Example: a block listing X, X, Y (email e) and a blank name
                                    // gives cp = [X, Y], adds X and Y to partidos if they are new,
                                    // and maps Y to e; the second X and the blank entry are
                                    // skipped.
                                    if (!cp.Contains(partidoname))
                                    {
                                        if (!partidos.Contains(partidoname))
                                            partidos.Add(partidoname);
                                        cp.Add(partidoname);

                                        XmlNode xMail = pN.SelectSingleNode("./email");
                                        if (xMail != null && xMail.InnerText != null)
                                        {
                                            string xMailAddr = xMail.InnerText.Trim();
                                            // Later emails for a name already mapped are ignored,
                                            // even when they come from another block.
                                            if (xMailAddr != "" && !partidosEmail.ContainsKey(partidoname))
                                                partidosEmail.Add(partidoname, xMailAddr);
                                        }
                                    }
                                }
                            }
                            if (cp.Count > 0)               // Si tiene algún partido, metemos la circunscripción
                                partidosCircunscripcion.Add(circname, cp);
                        }
                    }
                }
                // A source whose blocks yield no named candidatura is treated as a load error.
                if (partidos.Count == 0)
                    throw (new Exception());

                // Cleanup runs only on the success path, and each close is guarded on its own so
                // that one failure does not skip the rest.
                try
                {
                    try { reader.Close(); } catch { }
                    try { xmlread.Close(); } catch { }
                    try { if (ms != null) ms.Dispose(); } catch { }
                }
                catch { }
            }
            catch (Exception)
            {
                MessageBox.Show("Error al cargar archivo de datos.");
                Environment.Exit(5);
            }
        }

        private static MemoryStream getParticipantesRed()
        {
            MemoryStream retMS = null;
            // Any failure, including a timeout or an HTTP error status, which GetResponse raises
            // as an exception, ends in the catch and returns null, so LeePartidos falls back to
            // the local file.
            try
            {               
                string urlAddress = "https://candidaturas.example/participantes.xml";
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlAddress);
                request.Method = "GET";
                request.KeepAlive = false;
                request.Timeout = 30000;
                request.Proxy = null; // No usar proxy
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStr = response.GetResponseStream();

                byte[] cbinary = new byte[32768];
                retMS = new MemoryStream();
                int nb = 0;
                // Copies the body in 32 KB chunks until Read returns 0.
                while ((nb = responseStr.Read(cbinary, 0, cbinary.Length)) > 0)
                    retMS.Write(cbinary, 0, nb);
                responseStr.Close();
                
                // Rewinds so the XmlReader starts at the first byte rather than at the end of what
                // was written.
                retMS.Seek(0, SeekOrigin.Begin);
                return retMS;
            }
            catch
            {
                try
                {
                    try { if (retMS != null) retMS.Close(); } catch { }
                    retMS.Dispose();
                }
                catch { }
            }
            return null;
        }

        #endregion
    }
}
