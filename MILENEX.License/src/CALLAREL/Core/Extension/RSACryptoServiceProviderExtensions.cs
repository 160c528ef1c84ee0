/*
 * Converts an RSA key between a provider and the XML RSAKeyValue form, in which each key component
 * is a Base64 element. ExtFromXmlString parses that XML and imports whichever components it finds.
 * ExtToXmlString exports the full private key and writes all eight components in a fixed order, so
 * ExtFromXmlString can read its output back.
 */
using System;
using System.Security.Cryptography;
using System.Xml;

namespace CALLAREL.Core.Extension
{
    public static class RSACryptoServiceProviderExtensions
    {
        public static void ExtFromXmlString(this RSACryptoServiceProvider rsa, string xmlString)
        {
            RSAParameters parameters = default(RSAParameters);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xmlString);
            // Only the root name is checked. Child elements with other names fall through the
            // switch and are ignored, and any component that is missing stays null in parameters;
            // the validator's key, for example, has only Modulus and Exponent.
            if (xmlDocument.DocumentElement.Name.Equals("RSAKeyValue"))
            {
                foreach (XmlNode childNode in xmlDocument.DocumentElement.ChildNodes)
                {
                    switch (childNode.Name)
                    {
                    case "Modulus":
                        parameters.Modulus = Convert.FromBase64String(childNode.InnerText);
                        break;
                    case "Exponent":
                        parameters.Exponent = Convert.FromBase64String(childNode.InnerText);
                        break;
                    case "P":
                        parameters.P = Convert.FromBase64String(childNode.InnerText);
                        break;
                    case "Q":
                        parameters.Q = Convert.FromBase64String(childNode.InnerText);
                        break;
                    case "DP":
                        parameters.DP = Convert.FromBase64String(childNode.InnerText);
                        break;
                    case "DQ":
                        parameters.DQ = Convert.FromBase64String(childNode.InnerText);
                        break;
                    case "InverseQ":
                        parameters.InverseQ = Convert.FromBase64String(childNode.InnerText);
                        break;
                    case "D":
                        parameters.D = Convert.FromBase64String(childNode.InnerText);
                        break;
                    }
                }
            } else {
                throw new Exception("Invalid XML RSA key.");
            }
            // The parameters are imported once, after every child has been read. With only Modulus
            // and Exponent set, the provider holds a public key that can verify signatures but not
            // create them.
            rsa.ImportParameters(parameters);
        }

        public static string ExtToXmlString(this RSACryptoServiceProvider rsa)
        {
            // Passing includePrivateParameters: true means the provider must hold a private key,
            // because exporting from a public-only provider throws a CryptographicException.
            RSAParameters rsaParameters = rsa.ExportParameters(includePrivateParameters: true);
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent><P>{2}</P><Q>{3}</Q><DP>{4}</DP><DQ>{5}</DQ><InverseQ>{6}</InverseQ><D>{7}</D></RSAKeyValue>", Convert.ToBase64String(rsaParameters.Modulus), Convert.ToBase64String(rsaParameters.Exponent), Convert.ToBase64String(rsaParameters.P), Convert.ToBase64String(rsaParameters.Q), Convert.ToBase64String(rsaParameters.DP), Convert.ToBase64String(rsaParameters.DQ), Convert.ToBase64String(rsaParameters.InverseQ), Convert.ToBase64String(rsaParameters.D));
        }
    }
}
