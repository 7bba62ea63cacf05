/*
 * Obtains a time-stamp token for a block of data from a time-stamping service over HTTPS.
 * DoTimeStamp hashes the data with SHA-1, builds a BouncyCastle time-stamp request that asks for
 * the service's certificate, posts it, parses the reply, and returns the token's CMS SignedData
 * bytes after passing them through DerOutputStream. Any failure shows its message in a message box
 * and returns null, so callers must handle a null result.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Management;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BrivoNia
{
    public class TimeStamp
    {
        public byte[] DoTimeStamp(byte[] dataCanon)
        {
            try
            {
                TimeStampRequestGenerator tsqGenerator = new TimeStampRequestGenerator();
                tsqGenerator.SetCertReq(true);
                // Only the digest is sent, never dataCanon itself; the OID and the digest name
                // passed to CalculateDigest must both name SHA-1.
                TimeStampRequest req = tsqGenerator.Generate(OiwObjectIdentifiers.IdSha1.Id, DigestUtilities.CalculateDigest("SHA1", dataCanon));

                string urlTsa = "https://tsa.example/tsa/";

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlTsa);
                byte[] reqarray = req.GetEncoded();
                request.Method = "POST";
                request.Timeout = 20000;
                request.Proxy = null; // No usar proxy
                request.ContentType = "application/timestamp-query";
                request.ContentLength = reqarray.Length;
                request.AllowAutoRedirect = false;
                request.Headers.Add("X-Program-ID", "FirmaApp");
                NetworkCredential networkCredential = new NetworkCredential("YOUR_TSA_USER", "YOUR_TSA_PASSWORD");
                // HttpWebRequest supplies these credentials when the service asks for
                // authentication.
                request.Credentials = networkCredential;
                request.Accept = "application/timestamp-reply";
                Stream requestStream = request.GetRequestStream();
                requestStream.Write(reqarray, 0, reqarray.Length);
                requestStream.Close();
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStr = response.GetResponseStream();

                byte[] cbinary = new byte[32768];
                MemoryStream retMS = new MemoryStream();
                int nb = 0;
                while ((nb = responseStr.Read(cbinary, 0, cbinary.Length)) > 0)
                    retMS.Write(cbinary, 0, nb);
                byte[] respbytes = retMS.ToArray();
                responseStr.Close();

                // A reply without a token, such as a rejection, leaves TimeStampToken null, so the
                // next line throws and the method returns null.
                TimeStampResponse resp = new TimeStampResponse(respbytes);

                byte[] encTSToken = resp.TimeStampToken.ToCmsSignedData().GetEncoded();

                // Reads the encoded token as one ASN.1 object and writes it back through
                // DerOutputStream into mm, whose bytes become the result.
                Asn1InputStream ais = new Asn1InputStream(encTSToken);
                MemoryStream mm = new MemoryStream();
                DerOutputStream dos = new DerOutputStream(mm);
                dos.WriteObject(ais.ReadObject());
                dos.Close();
                byte[] encTS = mm.ToArray();
                try
                {
                    mm.Close();
                    mm.Dispose();
                }
                catch { }

                return encTS;
            }
            catch (Exception ex)
            {
                // Failures surface only as this message box; the caller just receives null.
                MessageBox.Show(ex.Message);
            }
            return null;
        }
    }    
}
