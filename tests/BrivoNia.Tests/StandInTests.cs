/*
 * Checks TimeStamp.DoTimeStamp on the UI thread. With the timestamp service up, the returned bytes
 * parse as a CMS timestamp token; its imprint is the SHA-1 of the data and its signature checks
 * against tsa.pem. With the service off, the result is null and exactly one message is collected.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Xunit;

namespace BrivoNia.Tests
{
    /// <summary>TimeStamp against the timestamp authority's stand-in.</summary>
    public class StandInTests
    {
        static readonly byte[] datos = Encoding.UTF8.GetBytes("<ds:SignatureValue>firma</ds:SignatureValue>");

        [Fact]
        public void El_sello_de_tiempo_lleva_el_sha1_de_los_datos()
        {
            byte[] token = null;
            List<string> mensajes = Ayuda.EnUI(() => token = new TimeStamp().DoTimeStamp(datos));

            Assert.Empty(mensajes);
            TimeStampToken sello = new TimeStampToken(new CmsSignedData(token));
            Assert.Equal(SHA1.Create().ComputeHash(datos), sello.TimeStampInfo.GetMessageImprintDigest());
            // Validate throws unless the token was signed with that certificate, which fails the
            // test.
            sello.Validate(new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(Ayuda.Estado, "tsa.pem"))));
        }

        [Fact]
        public void Sin_autoridad_de_sellado_no_hay_sello()
        {
            Ayuda.StandIns(false);
            try
            {
                // Starting from an empty array means Null proves DoTimeStamp returned null, rather
                // than the lambda never running.
                byte[] token = new byte[0];
                List<string> mensajes = Ayuda.EnUI(() => token = new TimeStamp().DoTimeStamp(datos));
                Assert.Null(token);
                Assert.Single(mensajes);
            }
            finally
            {
                Ayuda.StandIns(true);
            }
        }
    }
}
