using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Utilities
{
    public static class UpdateChecker
    {
        /// <summary>
        /// True only when the XML file carries an enveloped signature over the whole document that
        /// verifies with the X.509 certificate in its KeyInfo, and that certificate is valid and
        /// chains to a root this machine trusts.
        /// </summary>
        public static bool verifyManifest(string file)
        {
            try
            {
                XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                doc.Load(file);

                XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    Log.Error("verifyManifest: no single signature in " + file);
                    return false;
                }

                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)signatures[0]);
                X509Certificate2 certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(data => data.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                bool wholeDocument = signedXml.SignedInfo.References.Cast<Reference>().All(r => r.Uri == "");
                // verifySignatureOnly = false also checks the certificate's validity and its chain.
                if (certificate == null || !wholeDocument || !signedXml.CheckSignature(certificate, false))
                {
                    Log.Error("verifyManifest: signature not valid or not trusted in " + file);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("verifyManifest failed for " + file + ": " + ex.Message);
                return false;
            }
        }
    }
}
