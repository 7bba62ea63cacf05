/*
 * Builds a signed XML endorsement ("aval") for one signer, then sends and/or saves it and ends the
 * process. Now fills an avalcandidatura element from the signer's data and wraps it in an
 * enveloped XML-DSig signature with XAdES qualifying properties. It indents the tree with
 * TabulaNodos and fills in the three reference digests from getCanonicalizated output. It then
 * RSA-signs the canonical SignedInfo and can add a timestamp over the SignatureValue. The digests
 * must be computed after indentation and before signing, because both the whitespace and the
 * digest values become part of the bytes that are hashed.
 */
namespace BrivoNia
{
	using System;
	using System.Xml;
	using Org.BouncyCastle.Asn1.X509;
	using Org.BouncyCastle.Crypto;
	using Org.BouncyCastle.Crypto.Parameters;
	using Org.BouncyCastle.Security;
	using Org.BouncyCastle.X509;
	using System.IO;
	using System.Text;
	using System.Security.Cryptography;
	using System.Net;
	using System.Net.Mail;
	using System.Net.Mime;
	using System.Net.Security;
	using System.Windows.Forms;
	using System.Security.Cryptography.Xml;
    using System.Configuration;

	/// <summary>
	/// Static helper with no instance state. Every path through Now that completes ends in
	/// Environment.Exit, so callers should not expect it to return.
	/// </summary>
	public class DoSign
	{
		/// <summary>
		/// Byte limit on canonical output. getCanonicalizated returns null for anything larger than
		/// this.
		/// </summary>
		private const int MAX_TOTAL_OBJECT = 65536000;
		/// <summary>
		/// Overwritten on every call to Now. It is used both as the Id of the signed data element
		/// and, prefixed with "#", as the URI of the first Reference.
		/// </summary>
		private static String idAvalcandidatura;
		
		/// <summary>
		/// Expects f.certUser to carry an RSA private key and f.candidatura to be the key used for
		/// the email lookup in Program.partidosEmail.
		/// </summary>
		public static void Now(FirmanteCompleto f)
		{
			// The declaration is appended first, so it becomes the root element's previous
			// sibling; TabulaNodos relies on that to insert a newline after it.
			XmlDocument document = new System.Xml.XmlDocument();
			XmlNode nodeDeclaration = document.CreateXmlDeclaration("1.0", "UTF-8", null);
			document.AppendChild(nodeDeclaration);
			
			// Re-parses the .NET certificate's raw bytes with BouncyCastle, which is then used for
			// the public key, DER encoding, issuer name and serial number.
			X509CertificateParser cp = new X509CertificateParser();
			X509Certificate certificate = cp.ReadCertificate(f.certUser.RawData);
			
			XmlNode nodeOce = document.CreateElement("oce");
			XmlNode nodeAvalcandidatura = document.CreateElement("avalcandidatura");
			// A fresh GUID per call keeps the Id unique, in the form "avalcandidatura-" followed
			// by the GUID's hyphenated text.
			idAvalcandidatura = "avalcandidatura-" + Guid.NewGuid().ToString();
			XmlAttribute attAvalcandidatura_Encoding = document.CreateAttribute("Encoding");
			attAvalcandidatura_Encoding.Value = "";
			XmlAttribute attAvalcandidatura_Id = document.CreateAttribute("Id");
			attAvalcandidatura_Id.Value = idAvalcandidatura;
			XmlAttribute attAvalcandidatura_MimeType = document.CreateAttribute("MimeType");
			attAvalcandidatura_MimeType.Value = "text/xml";
			nodeAvalcandidatura.Attributes.Append(attAvalcandidatura_Encoding);
			nodeAvalcandidatura.Attributes.Append(attAvalcandidatura_Id);
			nodeAvalcandidatura.Attributes.Append(attAvalcandidatura_MimeType);
			
			// Child order is fixed, and InnerText escapes the signer's strings. Any change to the
			// order or names changes the canonical bytes that the first digest covers.
			XmlNode nodeAvalista = document.CreateElement("avalista");
			XmlNode nodeNomb = document.CreateElement("nomb");
			nodeNomb.InnerText = f.nombre;
			nodeAvalista.AppendChild(nodeNomb);
			XmlNode nodeApe1 = document.CreateElement("ape1");
			nodeApe1.InnerText = f.apellido1;
			nodeAvalista.AppendChild(nodeApe1);
			XmlNode nodeApe2 = document.CreateElement("ape2");
			nodeApe2.InnerText = f.apellido2;
			nodeAvalista.AppendChild(nodeApe2);
			XmlNode nodeFnac = document.CreateElement("fnac");
			nodeFnac.InnerText = f.fechanac;
			nodeAvalista.AppendChild(nodeFnac);
			XmlNode nodeTipoID = document.CreateElement("tipoid");
			nodeTipoID.InnerText = f.tipoID;
			nodeAvalista.AppendChild(nodeTipoID);
			XmlNode nodeID = document.CreateElement("id");
			nodeID.InnerText = f.ID;
			nodeAvalista.AppendChild(nodeID);
			nodeAvalcandidatura.AppendChild(nodeAvalista);
			
			XmlNode nodeCandidatura = document.CreateElement("candidatura");
			XmlNode nodeElecciones = document.CreateElement("elecciones");
			nodeElecciones.InnerText = f.tipoElecciones;
			nodeCandidatura.AppendChild(nodeElecciones);
			XmlNode nodeCircunscripcion = document.CreateElement("circunscripcion");
			nodeCircunscripcion.InnerText = f.codigoINE;
			nodeCandidatura.AppendChild(nodeCircunscripcion);
			XmlNode nodeNombre = document.CreateElement("nombre");
			nodeNombre.InnerText = f.candidatura;
			nodeCandidatura.AppendChild(nodeNombre);
			
			nodeAvalcandidatura.AppendChild(nodeCandidatura);
			nodeOce.AppendChild(nodeAvalcandidatura);
			// oce becomes the document element. The Signature is appended to it after
			// avalcandidatura, so the signature sits beside the data it signs rather than inside
			// it.
			document.AppendChild(nodeOce);
			
			XmlNode nodeSignature = document.CreateElement("ds:Signature", "http://www.w3.org/2000/09/xmldsig#");
			// Every other Id in the signature is this base plus a suffix, such as "-Signature",
			// "-SignedProperties", "-KeyInfo" or "-SignatureValue". This keeps the URI references
			// and Target values consistent with each other.
			String idSignature = "Signature-" + Guid.NewGuid().ToString();
			String Signature_Signature = idSignature + "-Signature";
			attAvalcandidatura_Id = document.CreateAttribute("Id");
			attAvalcandidatura_Id.Value = Signature_Signature;
			nodeSignature.Attributes.Append(attAvalcandidatura_Id);
			nodeOce.AppendChild(nodeSignature);
			
			// The canonical form of this element, including the three DigestValues filled in
			// later, is the exact input that the RSA signature covers.
			XmlNode signedInfoNode = document.CreateElement("ds:SignedInfo", "http://www.w3.org/2000/09/xmldsig#");
			nodeSignature.AppendChild(signedInfoNode);
			attAvalcandidatura_Id = document.CreateAttribute("Id");
			attAvalcandidatura_Id.Value = idSignature + "-SignedInfo";
			XmlNode canonicalizationMethodNode = document.CreateElement("ds:CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
			XmlAttribute attCanonicalMethod=document.CreateAttribute("Algorithm");
			attCanonicalMethod.Value="http://www.w3.org/TR/2001/REC-xml-c14n-20010315"; //We use an inclusive canonicalization
			canonicalizationMethodNode.Attributes.Append(attCanonicalMethod);
			signedInfoNode.AppendChild(canonicalizationMethodNode);
			XmlNode xmlNodeSignatureMethod = document.CreateElement("ds:SignatureMethod", "http://www.w3.org/2000/09/xmldsig#");
			attCanonicalMethod = document.CreateAttribute("Algorithm");
			// Must agree with the RSAPKCS1SignatureFormatter below, which signs a SHA-1 hash with
			// PKCS#1.
			attCanonicalMethod.Value = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
			xmlNodeSignatureMethod.Attributes.Append(attCanonicalMethod);
			signedInfoNode.AppendChild(xmlNodeSignatureMethod);
			
			// The first Reference points at the data element. Its own Id is reused by
			// DataObjectFormat's ObjectReference in SignedProperties.
			XmlNode referenceNode = document.CreateElement("ds:Reference", "http://www.w3.org/2000/09/xmldsig#");
			attAvalcandidatura_Id = document.CreateAttribute("Id");
			String idReference= "Reference-" + Guid.NewGuid().ToString();
			attAvalcandidatura_Id.Value = idReference;
			referenceNode.Attributes.Append(attAvalcandidatura_Id);
			XmlAttribute attAvalcandidatura_URI = document.CreateAttribute("URI");
			attAvalcandidatura_URI.Value="#" + idAvalcandidatura;
			referenceNode.Attributes.Append(attAvalcandidatura_URI);
			signedInfoNode.AppendChild(referenceNode);
			// The transforms are only declared here. The actual digest comes from
			// getCanonicalizated run on the avalcandidatura node alone, which never contains the
			// Signature element.
			XmlNode transformsNode = document.CreateElement("ds:Transforms", "http://www.w3.org/2000/09/xmldsig#");
			XmlNode transformNode = document.CreateElement("ds:Transform", "http://www.w3.org/2000/09/xmldsig#");
			attCanonicalMethod = document.CreateAttribute("Algorithm");
			attCanonicalMethod.Value="http://www.w3.org/TR/2001/REC-xml-c14n-20010315";
			transformNode.Attributes.Append(attCanonicalMethod);
			transformsNode.AppendChild(transformNode);
			transformNode = document.CreateElement("ds:Transform", "http://www.w3.org/2000/09/xmldsig#");
			attCanonicalMethod = document.CreateAttribute("Algorithm");
			attCanonicalMethod.Value="http://www.w3.org/2000/09/xmldsig#enveloped-signature";
			transformNode.Attributes.Append(attCanonicalMethod);
			transformsNode.AppendChild(transformNode);
			referenceNode.AppendChild(transformsNode);
			XmlNode digestMethodNode = document.CreateElement("ds:DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
			attCanonicalMethod = document.CreateAttribute("Algorithm");
			attCanonicalMethod.Value="http://www.w3.org/2000/09/xmldsig#sha1";
			digestMethodNode.Attributes.Append(attCanonicalMethod);
			referenceNode.AppendChild(digestMethodNode);
			XmlNode digestValueRefAvalcandidatura= document.CreateElement("ds:DigestValue", "http://www.w3.org/2000/09/xmldsig#");
			// Placeholder text that is replaced by the real digest once indentation has finished.
			digestValueRefAvalcandidatura.InnerText = "De pega 1";
			referenceNode.AppendChild(digestValueRefAvalcandidatura);
			
			XmlNode signedPropertiesReferenceNode = document.CreateElement("ds:Reference", "http://www.w3.org/2000/09/xmldsig#");
			XmlAttribute attSignedProperties_Type = document.CreateAttribute("Type");
			// The Type URI marks this reference as covering XAdES signed properties.
			attSignedProperties_Type.Value = "http://uri.etsi.org/01903#SignedProperties";
			signedPropertiesReferenceNode.Attributes.Append(attSignedProperties_Type);
			// This URI must equal the Id later given to xades:SignedProperties; both take
			// idSignedProperties.
			String idSignedProperties = idSignature + "-SignedProperties";
			attAvalcandidatura_URI = document.CreateAttribute("URI");
			attAvalcandidatura_URI.Value = "#" + idSignedProperties;
			signedPropertiesReferenceNode.Attributes.Append(attAvalcandidatura_URI);
			signedInfoNode.AppendChild(signedPropertiesReferenceNode);
			digestMethodNode = document.CreateElement("ds:DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
			attCanonicalMethod = document.CreateAttribute("Algorithm");
			attCanonicalMethod.Value="http://www.w3.org/2000/09/xmldsig#sha1";
			digestMethodNode.Attributes.Append(attCanonicalMethod);
			signedPropertiesReferenceNode.AppendChild(digestMethodNode);
			XmlNode digestValueNodeSignedProperties = document.CreateElement("ds:DigestValue", "http://www.w3.org/2000/09/xmldsig#");
			digestValueNodeSignedProperties.InnerText = "De pega 2";
			signedPropertiesReferenceNode.AppendChild(digestValueNodeSignedProperties);
			
			// The third Reference covers KeyInfo, whose Id is set to the same Signature_KeyInfo
			// value further down.
			XmlNode keyInfoReferenceNode = document.CreateElement("ds:Reference", "http://www.w3.org/2000/09/xmldsig#");
			String Signature_KeyInfo = idSignature + "-KeyInfo";
			attAvalcandidatura_URI = document.CreateAttribute("URI");
			attAvalcandidatura_URI.Value = "#" + Signature_KeyInfo;
			keyInfoReferenceNode.Attributes.Append(attAvalcandidatura_URI);
			signedInfoNode.AppendChild(keyInfoReferenceNode);
			digestMethodNode = document.CreateElement("ds:DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
			attCanonicalMethod = document.CreateAttribute("Algorithm");
			attCanonicalMethod.Value="http://www.w3.org/2000/09/xmldsig#sha1";
			digestMethodNode.Attributes.Append(attCanonicalMethod);
			keyInfoReferenceNode.AppendChild(digestMethodNode);
			XmlNode digestValueNodeKeyInfo = document.CreateElement("ds:DigestValue", "http://www.w3.org/2000/09/xmldsig#");
			digestValueNodeKeyInfo.InnerText = "De pega 3";
			keyInfoReferenceNode.AppendChild(digestValueNodeKeyInfo);
			
			XmlNode signatureValueNode = document.CreateElement("ds:SignatureValue", "http://www.w3.org/2000/09/xmldsig#");
			attAvalcandidatura_Id = document.CreateAttribute("Id");
			attAvalcandidatura_Id.Value = idSignature + "-SignatureValue";
			signatureValueNode.Attributes.Append(attAvalcandidatura_Id);
			// Calculamos la firma más adelante
			
			signatureValueNode.InnerText = "De pega 4";
			// SignatureValue sits outside SignedInfo, so writing the real value after signing does
			// not disturb what was signed.
			nodeSignature.AppendChild(signatureValueNode);
			
			XmlNode nodeKeyInfo = document.CreateElement("ds:KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
			attAvalcandidatura_Id = document.CreateAttribute("Id");
			attAvalcandidatura_Id.Value = Signature_KeyInfo;
			nodeKeyInfo.Attributes.Append(attAvalcandidatura_Id);
			nodeSignature.AppendChild(nodeKeyInfo);
			
			XmlNode nodeKeyValue = document.CreateElement("ds:KeyValue", "http://www.w3.org/2000/09/xmldsig#");
			nodeKeyInfo.AppendChild(nodeKeyValue);
			
			// Only RSA keys are supported. Modulus and exponent are written as unsigned big-endian
			// bytes in base64; for example, exponent 65537 gives bytes 01 00 01, which is "AQAB".
			AsymmetricKeyParameter publicKey = certificate.GetPublicKey();
			if (publicKey is RsaKeyParameters)
			{
				RsaKeyParameters rsaPublicKey = (RsaKeyParameters)publicKey;
				XmlNode nodeRSAKeyValue = document.CreateElement("ds:RSAKeyValue", "http://www.w3.org/2000/09/xmldsig#");
				nodeKeyValue.AppendChild(nodeRSAKeyValue);
				XmlNode nodeModulus = document.CreateElement("ds:Modulus", "http://www.w3.org/2000/09/xmldsig#");
				nodeRSAKeyValue.AppendChild(nodeModulus);
				nodeModulus.InnerText = Convert.ToBase64String(rsaPublicKey.Modulus.ToByteArrayUnsigned());
				XmlNode nodeExponent = document.CreateElement("ds:Exponent", "http://www.w3.org/2000/09/xmldsig#");
				nodeRSAKeyValue.AppendChild(nodeExponent);
				nodeExponent.InnerText = Convert.ToBase64String(rsaPublicKey.Exponent.ToByteArrayUnsigned());
			}
			else
			{
				// A non-RSA key ends the process with exit code 1 before anything is signed or
				// saved.
				MessageBox.Show("Tipo de clave de cifrado no RSA");
				System.Environment.Exit(1);
			}
			
			
			XmlNode nodeKeyInfo509Data = document.CreateElement("ds:X509Data", "http://www.w3.org/2000/09/xmldsig#");
			nodeKeyInfo.AppendChild(nodeKeyInfo509Data);
			foreach (X509Certificate cert in f.certChain)
			{
				XmlNode nodeCert509 = document.CreateElement("ds:X509Certificate", "http://www.w3.org/2000/09/xmldsig#");
				nodeKeyInfo509Data.AppendChild(nodeCert509);
				
				nodeCert509.InnerText = Convert.ToBase64String(certificate.GetEncoded()); 
				break; 
			}		
			
			XmlNode nodeObject = document.CreateElement("ds:Object", "http://www.w3.org/2000/09/xmldsig#");
			nodeSignature.AppendChild(nodeObject);
			
			// Target links the qualifying properties back to the Signature element's Id, "#"
			// followed by the Signature_Signature value.
			XmlNode nodeQualifyingProperties = document.CreateElement("xades:QualifyingProperties", "http://uri.etsi.org/01903/v1.3.2#");
			nodeObject.AppendChild(nodeQualifyingProperties);
			attAvalcandidatura_Id = document.CreateAttribute("Id");
			attAvalcandidatura_Id.Value = idSignature + "-QualifyingProperties";
			nodeQualifyingProperties.Attributes.Append(attAvalcandidatura_Id);
			XmlAttribute attQualifyingProperties_Target = document.CreateAttribute("Target");
			attQualifyingProperties_Target.Value = "#" + Signature_Signature;
			nodeQualifyingProperties.Attributes.Append(attQualifyingProperties_Target);
			
			// The whole subtree of this element, including signing time, certificate digest and
			// role, is digested for the second Reference.
			XmlNode nodeSignedProperties = document.CreateElement("xades:SignedProperties", "http://uri.etsi.org/01903/v1.3.2#");
			nodeQualifyingProperties.AppendChild(nodeSignedProperties);
			attAvalcandidatura_Id = document.CreateAttribute("Id");
			attAvalcandidatura_Id.Value = idSignedProperties;
			nodeSignedProperties.Attributes.Append(attAvalcandidatura_Id);
			
			XmlNode nodeSignedSSProperties = document.CreateElement("xades:SignedSignatureProperties", "http://uri.etsi.org/01903/v1.3.2#");
			nodeSignedProperties.AppendChild(nodeSignedSSProperties);
			
			XmlNode nodeSigningTime = document.CreateElement("xades:SigningTime", "http://uri.etsi.org/01903/v1.3.2#");
			nodeSignedSSProperties.AppendChild(nodeSigningTime);
			  // escribir en formato estándar UTC+00:00
			TimeZone localZone = TimeZone.CurrentTimeZone;
      DateTime currentDate = DateTime.Now;
      TimeSpan currentOffset = localZone.GetUtcOffset(currentDate);
      // For example, an offset of minus 330 minutes gives an absolute value of 330. Then 330 % 60
      // = 30 and (330 - 30) / 60 = 5, so cDif is "-05:30"; an offset of plus 60 minutes gives
      // "+01:00".
      int totalMinutes = Convert.ToInt32(Math.Floor(currentOffset.TotalMinutes));
      string cDif = string.Format("{0}{1:00}:{2:00}",
        (totalMinutes < 0 ? "-" : "+"),
        ((Math.Abs(totalMinutes) - (Math.Abs(totalMinutes) % 60)) / 60),
        (Math.Abs(totalMinutes) % 60));
			// Local wall-clock time with 'T' copied literally, followed by the offset computed
			// above. No fractional seconds are written.
			string signingTime = currentDate.ToString("yyyy-MM-ddTHH:mm:ss") + cDif;
			nodeSigningTime.InnerText = signingTime;
			
			XmlNode nodeSigningCertificate = document.CreateElement("xades:SigningCertificate", "http://uri.etsi.org/01903/v1.3.2#");
			nodeSignedSSProperties.AppendChild(nodeSigningCertificate);
			
			XmlNode nodeCert = document.CreateElement("xades:Cert", "http://uri.etsi.org/01903/v1.3.2#");
			nodeSigningCertificate.AppendChild(nodeCert);
			
			XmlNode nodeCertDigest = document.CreateElement("xades:CertDigest", "http://uri.etsi.org/01903/v1.3.2#");
			nodeCert.AppendChild(nodeCertDigest);
			
			XmlNode nodeDigestMethod = document.CreateElement("ds:DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
			nodeCertDigest.AppendChild(nodeDigestMethod);
			attCanonicalMethod = document.CreateAttribute("Algorithm");
			attCanonicalMethod.Value="http://www.w3.org/2000/09/xmldsig#sha1";
			nodeDigestMethod.Attributes.Append(attCanonicalMethod);
			XmlNode nodeDigestValue = document.CreateElement("ds:DigestValue", "http://www.w3.org/2000/09/xmldsig#");
			nodeCertDigest.AppendChild(nodeDigestValue);
			// Certificate digest: SHA-1 over the certificate's DER encoding, in base64.
			nodeDigestValue.InnerText = Convert.ToBase64String(DigestUtilities.CalculateDigest("SHA-1", certificate.GetEncoded()));
			
			XmlNode nodeIssuerSerial = document.CreateElement("xades:IssuerSerial", "http://uri.etsi.org/01903/v1.3.2#");
			nodeCert.AppendChild(nodeIssuerSerial);
			
			XmlNode nodeX509IssuerName = document.CreateElement("ds:X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
			nodeIssuerSerial.AppendChild(nodeX509IssuerName);
			// With reverse set to true, the RDNs are written in the opposite order to their
			// encoded sequence.
			nodeX509IssuerName.InnerText = certificate.IssuerDN.ToString(true, X509Name.DefaultSymbols);
			
			// X509SerialNumber is written only when the serial is positive; otherwise IssuerSerial
			// holds just the issuer name.
			if (f.certUser.SerialNumber!=null && certificate.SerialNumber.SignValue > 0)
			{
				XmlNode nodeX509SerialNumber = document.CreateElement("ds:X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
				nodeIssuerSerial.AppendChild(nodeX509SerialNumber);
				// Written as the serial number's decimal text; for example, a serial of 0x1F
				// becomes "31".
				nodeX509SerialNumber.InnerText = certificate.SerialNumber.ToString();
			}
			
			XmlNode nodeSignerRole = document.CreateElement("xades:SignerRole", "http://uri.etsi.org/01903/v1.3.2#");
			nodeSignedSSProperties.AppendChild(nodeSignerRole);
			XmlNode nodeClaimedRoles = document.CreateElement("xades:ClaimedRoles", "http://uri.etsi.org/01903/v1.3.2#");
			nodeSignerRole.AppendChild(nodeClaimedRoles);
			XmlNode nodeClaimedRole = document.CreateElement("xades:ClaimedRole", "http://uri.etsi.org/01903/v1.3.2#");
			nodeClaimedRoles.AppendChild(nodeClaimedRole);
			// The claimed role is always the fixed text "Autor", whoever signs.
			nodeClaimedRole.InnerText = "Autor";
			
			XmlNode nodeSignedDataOb_Properties = document.CreateElement("xades:SignedDataObjectProperties", "http://uri.etsi.org/01903/v1.3.2#");
			nodeSignedProperties.AppendChild(nodeSignedDataOb_Properties);
			
			XmlNode nodeDataObjectFormat = document.CreateElement("xades:DataObjectFormat", "http://uri.etsi.org/01903/v1.3.2#");
			nodeSignedDataOb_Properties.AppendChild(nodeDataObjectFormat);
			XmlAttribute attDataObjectFormat_ObjectReference = document.CreateAttribute("ObjectReference");
			// Ties the data format description to the first Reference through its Id.
			attDataObjectFormat_ObjectReference.Value = "#" + idReference;
			nodeDataObjectFormat.Attributes.Append(attDataObjectFormat_ObjectReference);
			
			XmlNode nodeObjectIdentifier = document.CreateElement("xades:ObjectIdentifier", "http://uri.etsi.org/01903/v1.3.2#");
			nodeDataObjectFormat.AppendChild(nodeObjectIdentifier);
			XmlNode nodeRefIdentifier = document.CreateElement("xades:Identifier", "http://uri.etsi.org/01903/v1.3.2#");
			nodeObjectIdentifier.AppendChild(nodeRefIdentifier);
			XmlAttribute attRefIdentifier_Qualifier = document.CreateAttribute("Qualifier");
			attRefIdentifier_Qualifier.Value = "OIDAsURN";
			nodeRefIdentifier.Attributes.Append(attRefIdentifier_Qualifier);
			// Fixed identifier with the OIDAsURN qualifier; it does not depend on the input.
			nodeRefIdentifier.InnerText = "urn:oid:1.2.840.10003.5.109.10";
			XmlNode nodeMimeType = document.CreateElement("xades:MimeType", "http://uri.etsi.org/01903/v1.3.2#");
			nodeDataObjectFormat.AppendChild(nodeMimeType);
			nodeMimeType.InnerText = "text/xml";
			XmlNode nodeEncoding = document.CreateElement("xades:Encoding", "http://uri.etsi.org/01903/v1.3.2#");
			nodeDataObjectFormat.AppendChild(nodeEncoding);
			
			// Built now but attached to QualifyingProperties only after a timestamp arrives. It
			// lies outside SignedProperties, KeyInfo and SignedInfo, so adding it after signing
			// leaves every digest and the signature valid.
			XmlNode nodeUnsigned_P = document.CreateElement("xades:UnsignedProperties", "http://uri.etsi.org/01903/v1.3.2#");
			attAvalcandidatura_Id = document.CreateAttribute("Id");
			attAvalcandidatura_Id.Value = idSignature + "-UnsignedProperties";
			nodeUnsigned_P.Attributes.Append(attAvalcandidatura_Id);
			
			XmlNode nodeUnsigned_SP = document.CreateElement("xades:UnsignedSignatureProperties", "http://uri.etsi.org/01903/v1.3.2#");
			nodeUnsigned_P.AppendChild(nodeUnsigned_SP);
			
			XmlNode nodeTimeStamp = document.CreateElement("xades:SignatureTimeStamp", "http://uri.etsi.org/01903/v1.3.2#");
			nodeUnsigned_SP.AppendChild(nodeTimeStamp);
			XmlAttribute attSignatureTimeStamp_Id = document.CreateAttribute("Id");
			attSignatureTimeStamp_Id.Value = idSignature + "-SignatureTimeStamp";
			nodeTimeStamp.Attributes.Append(attSignatureTimeStamp_Id);
			
			canonicalizationMethodNode = document.CreateElement("ds:CanonicalizationMethod", "http://www.w3.org/2000/09/xmldsig#");
			nodeTimeStamp.AppendChild(canonicalizationMethodNode);
			attCanonicalMethod = document.CreateAttribute("Algorithm");
			attCanonicalMethod.Value="http://www.w3.org/TR/2001/REC-xml-c14n-20010315"; //We use an inclusive canonicalization
			canonicalizationMethodNode.Attributes.Append(attCanonicalMethod);
			
			// Left detached until the timestamp token is available.
			XmlNode nodeEncapsulatedTimeStamp = document.CreateElement("xades:EncapsulatedTimeStamp", "http://uri.etsi.org/01903/v1.3.2#");
			XmlAttribute attEncapsulatedTimeStamp_Id = document.CreateAttribute("Id");
			attEncapsulatedTimeStamp_Id.Value = idSignature + "-EncapsulatedTimeStamp";
			nodeEncapsulatedTimeStamp.Attributes.Append(attEncapsulatedTimeStamp_Id);
			
			// Indentation has to happen before any digest is taken, because the inserted
			// whitespace text nodes are part of the canonical bytes. Nodes not yet in the tree,
			// such as UnsignedProperties, are not indented.
			TabulaNodos(document.DocumentElement);
			
			// The three reference digests must be written before SignedInfo is canonicalized,
			// since SignedInfo contains them. Reordering these steps would sign the placeholders
			// instead.
			byte[] dataCanon = getCanonicalizated(nodeAvalcandidatura);
			digestValueRefAvalcandidatura.InnerText = Convert.ToBase64String(DigestUtilities.CalculateDigest("SHA-1", dataCanon));
			dataCanon = getCanonicalizated(nodeSignedProperties);
			digestValueNodeSignedProperties.InnerText = Convert.ToBase64String(DigestUtilities.CalculateDigest("SHA-1", dataCanon));
			dataCanon = getCanonicalizated(nodeKeyInfo);
			digestValueNodeKeyInfo.InnerText = Convert.ToBase64String(DigestUtilities.CalculateDigest("SHA-1", dataCanon));
			dataCanon = getCanonicalizated(signedInfoNode);
			
			// CreateSignature receives a precomputed 20-byte SHA-1 hash of the canonical
			// SignedInfo, not the raw bytes.
			RSAPKCS1SignatureFormatter rsa = new RSAPKCS1SignatureFormatter(f.certUser.PrivateKey);
			rsa.SetHashAlgorithm("SHA1");
			byte[] fi = rsa.CreateSignature(DigestUtilities.CalculateDigest("SHA-1", dataCanon));
			
			signatureValueNode.InnerText = Convert.ToBase64String(fi);
			
			// Timestamping is on by default, and any exception while reading the setting leaves it
			// on.
			bool useTimeStamp = true;

            try
            {
				useTimeStamp = Properties.Settings.Default.Configuration.useTimeStamp;
            }
            catch
            {

            }


			if(useTimeStamp){
				// pedimos sello de tiempo
				dataCanon = getCanonicalizated(signatureValueNode);
				TimeStamp tsReq = new TimeStamp();
				byte[] dataTS = null;
				FormAviso aviso = new FormAviso("Obteniendo sello de tiempo");
				// The first delegate fetches the timestamp in the background. The second closes
				// the progress dialog, which unblocks the ShowDialog call below.
				MyBackgroundWorker2 bw = new MyBackgroundWorker2(
					delegate(MyBackgroundWorker2 my)
					{
						dataTS = tsReq.DoTimeStamp(dataCanon);
					},
					delegate(MyBackgroundWorker2 my)
					{
						try
						{
							aviso.Close();
						}
						catch
						{
						}
						try
						{
							aviso.Dispose();
						}
						catch
						{
						}
						aviso = null;
					}
				);
				bw.Run();
				try
				{
					aviso.ShowDialog();
				}
				catch
				{
				}
				// dataTS is only inspected after the dialog has closed. A null result shows a
				// message and exits with code 2, so no unstamped file is produced when
				// timestamping is on.
				if (dataTS != null)
				{
					nodeEncapsulatedTimeStamp.InnerText = Convert.ToBase64String(dataTS);
					nodeTimeStamp.AppendChild(nodeEncapsulatedTimeStamp);
					nodeQualifyingProperties.AppendChild(nodeUnsigned_P);
				}
				else
				{
					MessageBox.Show("Problema al acceder al sello de tiempo");
					System.Environment.Exit(2);
				}
			}
			
			// Serializes the document as it stands, declaration included, without reformatting, so
			// the whitespace that was digested is preserved in the output.
			byte[] toSave = System.Text.UTF8Encoding.UTF8.GetBytes(document.InnerXml);
			
			bool emailRequest = false;
			bool emailSent = false;
			// dontsend starts true and turns false only when the user declines sending. It only
			// selects which message is shown when no email went out.
			bool dontsend=true;
			// Email is offered only when the candidature name is a key in Program.partidosEmail,
			// whose value is the recipient.
			if (Program.partidosEmail.ContainsKey(f.candidatura))
				emailRequest = true;
			
			if (emailRequest)
			{	//email process
				DialogResult res = MessageBox.Show("El partido relacionado con la candidatura tiene una dirección de correo electrónico asociada.\n¿Deseas enviarle tu aval a través de email?", "Envío por Email", MessageBoxButtons.YesNo);
				string emisor = f.nombre + " " + f.apellido1 + " " +f.apellido2;
				string receptor = Program.partidosEmail[f.candidatura];
				if (res == DialogResult.Yes)
				{
					System.IO.MemoryStream memStream = null;
					try
					{
				    	// The subject and body are built from the signer's full name, and the
				    	// signed bytes are attached as f.ID plus ".xml".
				    	MailMessage nEmail = new MailMessage("avales@remitente.example", receptor, emisor + " avala su candidatura","");
						//To send a File as Attachment
						memStream = new System.IO.MemoryStream(toSave);
						Attachment attfile = new Attachment(memStream, f.ID + ".xml", "application/octet-stream");
						ContentDisposition disposition = attfile.ContentDisposition;
						DateTime currentTime = DateTime.Now;
						disposition.CreationDate = currentTime;
						disposition.ModificationDate = currentTime;
						disposition.ReadDate = currentTime;
						disposition.FileName = (f.ID + ".xml");
						disposition.Inline = false;
						nEmail.Body = emisor + " les envía su apoyo a la candidatura";
						nEmail.IsBodyHtml = false;
						nEmail.BodyEncoding = Encoding.UTF8;
						nEmail.Attachments.Add(attfile);
						SmtpClient client = new SmtpClient("smtp.correo.example");
						NetworkCredential cred = new NetworkCredential("usuario@correo.example", "SMTP_PASSWORD");
						client.Credentials= cred;
						client.Send(nEmail);
						// Any exception while building or sending the message is swallowed, which
						// leaves emailSent false and leads to the failure message below.
						emailSent = true;
					}
					catch
					{
					}
					try
					{
						// The stream is closed whether or not sending succeeded.
						if (memStream != null)
						{
							memStream.Close();
							memStream.Dispose();
						}
					}
					catch
					{
					}
				}
				else
				{
					dontsend=false;
				}
			}
			
			// Three outcomes: the send failed, the user declined, or the candidature has no
			// address. All three go on to the save dialog.
			if(!emailSent){
				if (emailRequest)
				{
					if(dontsend){
						MessageBox.Show("Hubo algún problema al enviar el correo electrónico.\nSe procederá a guardar los datos.");
					}else{
						MessageBox.Show("Deberá enviar el aval manualmente.\nSe procederá a guardar los datos.");
					}
				}
				else
				{
					MessageBox.Show("Esta candidatura no dispone de correo electrónico, por lo quedeberá enviar el aval manualmente.\nSe procederá a guardar los datos.");
				}
			}
			
			if (emailSent)
			{
				DialogResult res = MessageBox.Show("Su aval ya ha sido enviado.\n¿Deseas también guardar el aval en un archivo?", "Guardar en archivo", MessageBoxButtons.YesNo);
				// After a successful send the user can skip saving, which ends the process with
				// exit code 0.
				if (res == DialogResult.No)
					System.Environment.Exit(0);
			}
			
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = "(*.xml) Archivo de firma XML|*.xml";
			saveFileDialog.FileName = (f.ID + ".xml");
			// Saving writes the same bytes that were emailed and exits with code 0. Cancelling
			// exits with code 1.
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				using (Stream s = saveFileDialog.OpenFile())
					s.Write(toSave, 0, toSave.Length);
				MessageBox.Show("Firma guardada correctamente.");
				System.Environment.Exit(0);
			}
			else
			{
				MessageBox.Show("Operación cancelada");
				System.Environment.Exit(1);
			}
		}
		
		/// <summary>
		/// Adds a newline between the XML declaration and the root element, then indents the root's
		/// content starting at level 1.
		/// </summary>
		private static void TabulaNodos(XmlNode xmlElement)
		{
			if (xmlElement == xmlElement.OwnerDocument.DocumentElement && xmlElement.PreviousSibling != null) // Conservamos el blank inicial que aparece (salto de línea antes de la etiqueta principal)
			{
				System.Xml.XmlSignificantWhitespace nltext = xmlElement.OwnerDocument.CreateSignificantWhitespace("\n"); // inicial
				xmlElement.OwnerDocument.InsertAfter(nltext, xmlElement.PreviousSibling);
			}
			
			TabulaNodosRecur(xmlElement, 1);
		}
		
		/// <summary>
		/// Each element child is placed on its own line, indented by four spaces per level. At
		/// level 2, spacesValue is a newline plus 8 spaces and spaceBackUp is a newline plus 4
		/// spaces.
		/// </summary>
		private static void TabulaNodosRecur(XmlNode xmlElement, int level)
		{
			System.Text.StringBuilder spaces = new System.Text.StringBuilder();
			spaces.Append("\n");
			string spaceBackUp = null;
			// spaceBackUp captures the string one step before the last append, so the closing
			// indentation is one level shallower than the children's.
			for (int i = 0; i < level; i++)
			{
				if (i + 1 >= level)
				{
					spaceBackUp = spaces.ToString();
				}
				
				spaces.Append("    ");
			}
			string spacesValue = spaces.ToString();
			
			XmlNode lastNode = null;
			foreach (XmlNode nodeTmp in xmlElement.ChildNodes)
			{
				if (nodeTmp is XmlElement)
				{
					lastNode = nodeTmp;
					// Inserts indentation before an element child unless a text node already
					// precedes it. Elements that hold only text have no element children, so they
					// stay on one line.
					if (nodeTmp.PreviousSibling == null || !(nodeTmp.PreviousSibling is XmlText))
					{
						XmlNode nl = xmlElement.OwnerDocument.CreateTextNode(spacesValue);
						xmlElement.InsertBefore(nl, nodeTmp);
					}
					TabulaNodosRecur(nodeTmp, level+1);
				}
			}
			
			// Elements with no element children get no closing whitespace.
			if (lastNode != null)
			{
				if (lastNode.NextSibling == null || !(lastNode.PreviousSibling is XmlText))
				{
					// Inserted after the last element child, so the parent's closing tag lines up
					// with its opening tag.
					XmlNode nl = xmlElement.OwnerDocument.CreateTextNode(spaceBackUp);
					xmlElement.InsertAfter(nl, lastNode);
				}
			}
		}
		
		/// <summary>
		/// Inclusive canonicalization without comments of a node and its subtree. It returns null
		/// when the result is larger than MAX_TOTAL_OBJECT bytes.
		/// </summary>
		public static byte[] getCanonicalizated(XmlNode node){
			
			XmlDsigC14NTransform t = new XmlDsigC14NTransform(false);
			// Selects the node itself, all descendant elements, the attributes of the node and its
			// descendants, and all descendant text nodes.
			string select = ".|.//*|.//@*|.//text()";
			t.LoadInput(node.SelectNodes(select));
			Stream output = (Stream)t.GetOutput(typeof(Stream));
			if (output.Length <= MAX_TOTAL_OBJECT) // encapsulado (x 1.333) en base64 -> 87380000  // DER -> 65536000
			{ 
				byte[] content = new byte[output.Length];
				// Reads the output in a single call sized to output.Length.
				output.Read(content,0,content.Length);
				output.Close();
				return content;
			}
			else
			{
				return null; // demasiado grande
			}
		}

	}
}
