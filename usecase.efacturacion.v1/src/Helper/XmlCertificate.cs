/*
 * Loads a PFX certificate with its password and signs UBL XML documents with an enveloped XML
 * digital signature over the whole document. The signature's Id comes from the document's
 * cac:Signature/cbc:ID, its KeyInfo carries both the RSA public key value and the X509 certificate
 * data, and the finished Signature element is placed as the first child of the first
 * ext:ExtensionContent. The file-path overload loads the file, signs it and writes it back to the
 * same path, while the XmlDocument overload signs in memory and returns the same instance.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;

namespace usecase.efacturacion.v1.Helper
{
    public class XmlCertificate
    {
        /// <summary>
        /// Replaced by the constructor; a failed load throws from the constructor, so no instance
        /// keeps this empty certificate.
        /// </summary>
        X509Certificate2 _certificate = new X509Certificate2();

        /// <summary>
        /// MachineKeySet keeps the private key in the machine store, Exportable lets it be exported
        /// and PersistKeySet keeps it stored after the certificate object goes away; any load
        /// failure is rethrown as a plain Exception with only the original message.
        /// </summary>
        public XmlCertificate(byte[] _certificatePFX, String _pwdCertificatePFX)
        {
            try
            {
                _certificate = new X509Certificate2(_certificatePFX, _pwdCertificatePFX, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }



        /// <summary>
        /// Nothing is saved here, because CertXml receives its default empty path.
        /// </summary>
        public XmlDocument SignXml(XmlDocument xmlDoc)
        {
            return CertXml(xmlDoc);
        }

        /// <summary>
        /// XmlResolver is null so external resources are not fetched while loading, and whitespace
        /// is preserved so the saved bytes match what was signed; the input file is overwritten
        /// with the signed document.
        /// </summary>
        public XmlDocument SignXml(String xmlFilePath)
        {
            if (string.IsNullOrEmpty(xmlFilePath))
                throw new ArgumentNullException("xmlFilePath", "El argumento \"xmlFilePath\" no puede ser nulo o vacío.");

            XmlDocument docXml = new XmlDocument();
            docXml.XmlResolver = null;
            docXml.PreserveWhitespace = true;
            docXml.Load(xmlFilePath);
            return CertXml(docXml, xmlFilePath);
        }

        private XmlDocument CertXml(XmlDocument _xmlDocument, String xmlFilePath = "")
        {
            try
            {
                // The signature is written with the ds prefix, so the root declares it before the
                // signature is computed, and SignedInfo is hashed with the namespaces it is read with.
                _xmlDocument.DocumentElement.SetAttribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
                SignedXml signedXml = new SignedXml(_xmlDocument);

                // Throws when the document has no cac:Signature/cbc:ID or the ID is empty; the
                // catch below rewraps it with message and stack trace.
                signedXml.Signature.Id = _GetSignatureID(_xmlDocument);
                signedXml.SigningKey = _certificate.PrivateKey;

                Reference reference = new Reference();
                // An empty Uri references the whole document that will contain the signature.
                reference.Uri = "";

                // The enveloped transform leaves the Signature element out of the digest, so
                // inserting it into the document afterwards keeps the digest valid; the true
                // argument includes comments.
                XmlDsigEnvelopedSignatureTransform envelope = new XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(envelope);

                XmlDsigC14NTransform c14n = new XmlDsigC14NTransform();
                reference.AddTransform(c14n);

                KeyInfo keyInfo = new KeyInfo();
                KeyInfoX509Data keyInfoData = new KeyInfoX509Data(_certificate);
                // The cast expects the certificate's RSA key as RSACryptoServiceProvider; any
                // other key type throws InvalidCastException, reported through the catch.
                RSACryptoServiceProvider key = (RSACryptoServiceProvider)_certificate.PublicKey.Key;
                RSAKeyValue rsaKey = new RSAKeyValue(key);

                // KeyValue is added before X509Data, and KeyInfo writes its clauses in this order.
                keyInfo.AddClause(rsaKey);
                keyInfo.AddClause(keyInfoData);
                signedXml.KeyInfo = keyInfo;

                signedXml.AddReference(reference);
                signedXml.ComputeSignature();

                XmlElement xmlDigitalSignature = signedXml.GetXml();
                // The prefix is set after ComputeSignature on the Signature element alone; SignedInfo
                // keeps its default namespace, as it was hashed.
                xmlDigitalSignature.Prefix = "ds";

                XmlElement extensionContent = _GetExtensionContent(_xmlDocument);
                // A deep copy of the signature goes first inside ExtensionContent; when the
                // document has no such element, extensionContent is null and this call throws.
                extensionContent.PrependChild(_xmlDocument.ImportNode(xmlDigitalSignature, true));

                // Whitespace is kept as it was signed, so saving does not reformat the document.
                _xmlDocument.PreserveWhitespace = true;
                // Only the file-path overload passes a path, so only it saves.
                if (xmlFilePath != "") _xmlDocument.Save(xmlFilePath);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + "/" + ex.StackTrace);
            }

            return _xmlDocument;
        }

        /// <summary>
        /// Prefix map for the XPath queries below; of these prefixes, only cac, cbc and ext are
        /// used in this class.
        /// </summary>
        private XmlNamespaceManager GetXmlNamespaceManager(XmlDocument xml)
        {
            XmlNamespaceManager manager = new XmlNamespaceManager(xml.NameTable);
            manager.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
            manager.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
            manager.AddNamespace("ccts", "urn:un:unece:uncefact:documentation:2");
            manager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            manager.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
            manager.AddNamespace("qdt", "urn:oasis:names:specification:ubl:schema:xsd:QualifiedDatatypes-2");
            manager.AddNamespace("sac", "urn:sunat:names:specification:ubl:peru:schema:xsd:SunatAggregateComponents-1");
            manager.AddNamespace("udt", "urn:un:unece:uncefact:data:specification:UnqualifiedDataTypesSchemaModule:2");
            manager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            return manager;
        }

        private string _GetSignatureID(XmlDocument xml)
        {
            XmlNamespaceManager manager = GetXmlNamespaceManager(xml);
            // Takes the first match anywhere in the document; with no match SelectSingleNode gives
            // null and reading InnerText throws NullReferenceException.
            string signatureId = xml.SelectSingleNode("//cac:Signature/cbc:ID", manager).InnerText;

            if (string.IsNullOrEmpty(signatureId))
                throw new NullReferenceException("El ID de la firma no puede ser nulo.");

            return signatureId;
        }

        private XmlElement _GetExtensionContent(XmlDocument xml)
        {
            XmlNamespaceManager manager = GetXmlNamespaceManager(xml);
            // Item(0) is null when nothing matches, so callers get null rather than an exception
            // here.
            XmlElement element = xml.SelectNodes("//ext:UBLExtensions/ext:UBLExtension/ext:ExtensionContent", manager).Item(0) as XmlElement;
            return element;
        }
    }
}
