using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Xml;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Xunit;

namespace BrivoNia.Tests
{
    /// <summary>
    /// "Firmar": the real program, started through the launcher with the DNIe test root, in a child
    /// process whose dialogs are answered with xdotool.
    /// </summary>
    public class FirmaTests
    {
        static readonly string Guardado = Path.Combine(Path.GetTempPath(), "aval-prueba.xml");
        static readonly string Correo = Path.Combine(Ayuda.Estado, "mail", "new");
        const string Ventana = "^MelrotorSign|";
        static readonly string[] GuardaYTermina = { "^Save As$|type " + Guardado, "^Save As$|key Return", Ayuda.Aceptar };

        public FirmaTests()
        {
            Ayuda.Restablece();
            File.Delete(Guardado);
            foreach (string f in Directory.GetFiles(Correo))
                File.Delete(f);
        }

        /// <summary>
        /// Finds the certificate, types "madr" in the constituency and leaves it, takes the
        /// candidacy at the given position, clicks "Firmar" and answers what follows with
        /// respuestas; returns the exit code.
        /// </summary>
        static int Firma(int candidatura, params string[] respuestas)
        {
            List<string> pasos = new List<string>() {
                Ventana + "mousemove --window %1 319 112 click 1",
                Ayuda.Aceptar,
                Ventana + "sleep 2 mousemove --window %1 328 487 click 1 sleep 0.5 type madr",
                Ventana + "key Tab sleep 1 key --repeat " + candidatura + " Down",
                Ventana + "sleep 1 mousemove --window %1 331 590 click 1" };
            pasos.AddRange(respuestas);
            return Ayuda.Programa("Lanzador.exe", "DNIe", pasos.ToArray());
        }

        static XmlNamespaceManager Espacios(XmlDocument doc)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            ns.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");
            return ns;
        }

        /// <summary>SHA-1 of the inclusive C14N (without comments) of the node's subtree.</summary>
        static byte[] Sha1C14N(XmlNode nodo)
        {
            XmlDsigC14NTransform t = new XmlDsigC14NTransform();
            t.LoadInput(nodo.SelectNodes(".|.//*|.//@*|.//text()|.//namespace::*"));
            return SHA1.Create().ComputeHash((Stream)t.GetOutput(typeof(Stream)));
        }

        static XmlDocument Aval()
        {
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.Load(Guardado);
            return doc;
        }

        [Fact]
        public void Firmar_sella_envia_al_partido_y_guarda_el_aval()
        {
            Assert.Equal(0, Firma(1, new[] { "por Email$" + Ayuda.Si, "^Guardar en archivo$" + Ayuda.Si }.Concat(GuardaYTermina).ToArray()));

            XmlDocument doc = Aval();
            XmlNamespaceManager ns = Espacios(doc);
            Func<string, XmlNode> nodo = x => doc.SelectSingleNode(x, ns);
            Assert.Equal(new[] { "JUAN", "GARCIA", "LOPEZ", "19800305", "1", "12345678Z" }, nodo("/oce/avalcandidatura/avalista").ChildNodes.OfType<XmlElement>().Select(e => e.InnerText));
            Assert.Equal(new[] { "CONGRESO Y SENADO", "Madrid", "PARTIDO DEL AVAL" }, nodo("/oce/avalcandidatura/candidatura").ChildNodes.OfType<XmlElement>().Select(e => e.InnerText));

            X509Certificate2 cert = new X509Certificate2(Path.Combine(Ayuda.Estado, "dnie.pem"));
            Assert.Equal(cert.RawData, Convert.FromBase64String(nodo("//ds:KeyInfo/ds:X509Data/ds:X509Certificate").InnerText));
            // The stand-in's serials are long, their low 64 bits read negative.
            Assert.Equal(new Org.BouncyCastle.Math.BigInteger(cert.SerialNumber, 16).ToString(), nodo("//xades:IssuerSerial/ds:X509SerialNumber").InnerText);
            Assert.Equal("text/xml", nodo("//xades:DataObjectFormat/xades:MimeType").InnerText);
            Assert.Equal(Sha1C14N(nodo("/oce/avalcandidatura")), Convert.FromBase64String(nodo("//ds:SignedInfo/ds:Reference[1]/ds:DigestValue").InnerText));
            Assert.Equal(Sha1C14N(nodo("//xades:SignedProperties")), Convert.FromBase64String(nodo("//ds:SignedInfo/ds:Reference[2]/ds:DigestValue").InnerText));
            Assert.Equal(Sha1C14N(nodo("//ds:KeyInfo")), Convert.FromBase64String(nodo("//ds:SignedInfo/ds:Reference[3]/ds:DigestValue").InnerText));
            // Checks every Reference and the RSA PKCS#1 v1.5 SHA-1 SignatureValue over SignedInfo.
            SignedXml firmado = new SignedXml(doc);
            firmado.LoadXml((XmlElement)nodo("//ds:Signature"));
            Assert.True(firmado.CheckSignature(cert, true));

            TimeStampToken sello = new TimeStampToken(new CmsSignedData(Convert.FromBase64String(nodo("//xades:EncapsulatedTimeStamp").InnerText)));
            Assert.Equal(Sha1C14N(nodo("//ds:SignatureValue")), sello.TimeStampInfo.GetMessageImprintDigest());

            string correo = File.ReadAllText(Directory.GetFiles(Correo).Single());
            Assert.Contains("X-RcptTo: avales@partido-aval.example", correo);
            Match adjunto = Regex.Match(correo, "filename=12345678Z.xml\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)");
            Assert.Equal(File.ReadAllBytes(Guardado), Convert.FromBase64String(adjunto.Groups[1].Value));
        }

        [Fact]
        public void Sin_sello_sin_correo_o_sin_guardar()
        {
            // The TSA unavailable: no timestamp ends with 2. (Refused at once, the error would
            // come before the notice, whose ShowDialog under Mono disables the error's box.)
            string caida = Path.Combine(Ayuda.Estado, "tsa-caida");
            File.WriteAllText(caida, "");
            try
            {
                Assert.Equal(2, Firma(1, Ayuda.Aceptar, Ayuda.Aceptar));
            }
            finally
            {
                File.Delete(caida);
            }
            Assert.False(File.Exists(Guardado));

            // useTimeStamp false: no request to the TSA and no UnsignedProperties; the mail declined.
            File.WriteAllText(Path.Combine(Ayuda.Carpeta, "config.xml"), "<settings><setting name=\"Configuration\"><struct name=\"BrivoNia.Configuration\">"
                + "<field name=\"useTimeStamp\">false</field></struct></setting></settings>");
            string registro = Path.Combine(Ayuda.Estado, "server.log");
            int peticiones = Regex.Matches(File.ReadAllText(registro), "POST /tsa/").Count;
            Assert.Equal(0, Firma(1, new[] { "por Email$" + Ayuda.No, Ayuda.Aceptar }.Concat(GuardaYTermina).ToArray()));
            Assert.Equal(peticiones, Regex.Matches(File.ReadAllText(registro), "POST /tsa/").Count);
            XmlDocument sinSello = Aval();
            Assert.Null(sinSello.SelectSingleNode("//xades:UnsignedProperties", Espacios(sinSello)));
            Assert.Empty(Directory.GetFiles(Correo));
            File.Delete(Guardado);
            File.Delete(Path.Combine(Ayuda.Carpeta, "config.xml"));

            // A candidacy without email: the message, then the save.
            Assert.Equal(0, Firma(2, new[] { Ayuda.Aceptar }.Concat(GuardaYTermina).ToArray()));
            Assert.Equal("UNION VECINAL", Aval().SelectSingleNode("/oce/avalcandidatura/candidatura/nombre").InnerText);
            Assert.Empty(Directory.GetFiles(Correo));
            File.Delete(Guardado);

            // The save dialog cancelled: "Operación cancelada" and 1.
            Assert.Equal(1, Firma(2, Ayuda.Aceptar, "^Save As$|key Escape", Ayuda.Aceptar));
            Assert.False(File.Exists(Guardado));
        }
    }
}
