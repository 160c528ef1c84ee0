/*
 * Decides whether the licence file on disk is valid. AssertValidLicense loads the file as XML and
 * verifies its XML digital signature against the embedded RSA public key, requiring the signature
 * to cover the whole document. It then reads the licence dates and company into fields and
 * compares the current time with the latest recorded check time and with the licence period. The
 * first step that fails returns a failed result with a message, and the result is positive only
 * when every step passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using MILENEX.Data;
using Quartz;
using CALLAREL.Core.Extension;
using System.Xml;
using Microsoft.Extensions.Configuration;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.PostgreSQL;
using System.Globalization;
using System.Security.Cryptography;
using File = System.IO.File;

namespace MILENEX.License
{
    public class LicenseValidator
    {
        private readonly string publicKey;
        private readonly string licensePath;
        private readonly IConfiguration configuration;

        private string inMemoryLicense;
        private DateTime licenseFrom;
        private DateTime licenseTo;
        private string company;

        /// <summary>
        /// The file is read from disk on each access, so it can be replaced without creating a new
        /// validator.
        /// </summary>
        public string License
        {
            get
            {
                return File.ReadAllText(licensePath);
            }
        }

        public LicenseValidator(string licensePath, IConfiguration configuration)
        {
            this.licensePath = licensePath;
            this.configuration = configuration;
            // The key has only Modulus and Exponent, so it can verify licence signatures but
            // cannot produce them.
            publicKey = "<RSAKeyValue><Modulus>whn8FD5YDBEH++ANfQIKP0XPwIa49zAlPSyyQ0V/jJbk6G1a03GrQMyhtEl4sJwwePAl8n+SrlBf+gqSlVz2ozQt2Mej8WSCRrZGR2bbrD4DfSizre2Tycj9nb2ACXpsQVW3eqabB9UO58j09RoZcgUeckTguWGaH0IxiCA7f9U=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        }

        public LicenseCheckResult AssertValidLicense()
        {
            if (!File.Exists(licensePath))
            {
                return new LicenseCheckResult(false, "Нет лицензии");
            }
            XmlDocument doc = new XmlDocument();
            // A file that is not well-formed makes LoadXml throw instead of returning a failed
            // result; LicenseChecker1 swallows that exception.
            doc.LoadXml(License);

            if (!TryGetValidDocument(publicKey, doc))
            {
                return new LicenseCheckResult(false, "Файл лицензии поврежден");
            }

            // This runs after verification, so licenseFrom, licenseTo and company are only taken
            // from a document whose signature checked out.
            if (!ValidateXmlDocumentLicense(doc))
            {
                return new LicenseCheckResult(false, "Файл лицензии поврежден");
            }

            var lastCheckTime = DateTime.Now;
            using (var dc = new DataConnection(PostgreSQLTools.GetDataProvider(PostgreSQLVersion.v92), configuration["ConnectionString"]))
            {
                // With no rows yet, lastCheckTime stays at the time captured just above. That
                // value cannot be later than the Now read below, so a first check passes this
                // step.
                if(dc.GetTable<LicenseCheckInfo>().Any())
                {
                    lastCheckTime = dc.GetTable<LicenseCheckInfo>().OrderByDescending(x => x.LastCheckDate).Select(x => x.LastCheckDate).FirstOrDefault();
                }
            }

            //Если была установлена дата машины менее даты последней проверки, то блокируем софт
            if (lastCheckTime > DateTime.Now)
            {
                return new LicenseCheckResult(false, "Лицензия истекла");
            }

            //Проверяем даты лицензии
            if (licenseFrom > DateTime.Now || licenseTo < DateTime.Now)
            {
                return new LicenseCheckResult(false, "Лицензия истекла");
            }
            return new LicenseCheckResult(true);
        }

        private bool TryGetValidDocument(string licensePublicKey, XmlDocument doc)
        {
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
            provider.ExtFromXmlString(licensePublicKey);

            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(doc.NameTable);
            xmlNamespaceManager.AddNamespace("sig", "http://www.w3.org/2000/09/xmldsig#");
            SignedXml signedXml = new SignedXml(doc);
            // The //sig:Signature path finds the first Signature element anywhere in the document.
            // Without one, the licence is rejected.
            XmlElement xmlElement = (XmlElement)doc.SelectSingleNode("//sig:Signature", xmlNamespaceManager);
            if (xmlElement == null)
            {
                return false;
            }
            signedXml.LoadXml(xmlElement);
            // CheckSignature proves only that the referenced content is signed. Requiring a
            // reference to the root ensures that the licence elements read later are covered by
            // the signature.
            if (!ReferencesDocumentRoot(signedXml, doc))
            {
                return false;
            }
            return signedXml.CheckSignature(provider);
        }

        /// <summary>
        /// Returns true when any reference in the signature points at the whole document. An empty
        /// URI or #xpointer(/) denotes the document itself, and a #id URI counts only when
        /// GetIdElement resolves that id to the root element. References without a URI are skipped,
        /// and if no reference qualifies the result is false.
        /// </summary>
        private static bool ReferencesDocumentRoot(SignedXml signedXml, XmlDocument doc)
        {
            foreach (Reference reference in signedXml.SignedInfo.References)
            {
                string uri = reference.Uri;
                if (uri == null)
                {
                    continue;
                }
                if (uri.Length == 0 || uri == "#xpointer(/)")
                {
                    return true;
                }
                if (uri[0] == '#' && signedXml.GetIdElement(doc, uri.Substring(1)) == doc.DocumentElement)
                {
                    return true;
                }
            }
            return false;
        }

        private bool ValidateXmlDocumentLicense(XmlDocument doc)
        {
            // The paths are absolute, so the root element must be named license for any of these
            // lookups to match.
            XmlNode licenseFromNode = doc.SelectSingleNode("/license/licenseFrom");
            if (licenseFromNode == null)
            {
                return false;
            }

            licenseFrom = DateTime.ParseExact(licenseFromNode.InnerText, "dd.MM.yyyy", CultureInfo.InvariantCulture);

            XmlNode licenseToNode = doc.SelectSingleNode("/license/licenseTo");
            if (licenseToNode == null)
            {
                return false;
            }

            // ParseExact with dd.MM.yyyy yields midnight at the start of that day, so
            // AssertValidLicense treats the licence as expired from the very start of the
            // licenseTo day. Text in any other form makes ParseExact throw.
            licenseTo = DateTime.ParseExact(licenseToNode.InnerText, "dd.MM.yyyy", CultureInfo.InvariantCulture);

            // text() selects the company element's text node, so an empty company element yields
            // null and fails validation.
            XmlNode companyNode = doc.SelectSingleNode("/license/company/text()");
            if (companyNode == null)
            {
                return false;
            }

            company = companyNode.Value;
            return true;
        }
    }
}
