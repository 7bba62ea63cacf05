/*
 * Plain record of one signer's string fields (nombre through candidatura) and certificates, with
 * no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;

namespace BrivoNia
{
    public class FirmanteCompleto
    {
        public String nombre;
        public String apellido1;
        public String apellido2;
        public String fechanac;

        public String tipoID;
        public String ID;

        public String codigoINE;
        public String tipoElecciones;
        public String candidatura;

        public X509Certificate2 certUser;
        /// <summary>
        /// The chain is held as BouncyCastle certificates, unlike certUser, which is a .NET
        /// X509Certificate2.
        /// </summary>
        public List<Org.BouncyCastle.X509.X509Certificate> certChain;
    }
}
