using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using LinqToDB;
using MILENEX.Data;
using File = System.IO.File;
using MILENEX.License;
using Xunit;

namespace MILENEX.Tests.License
{
    /// <summary>
    /// The check stays in force: the signatures here are made with a throwaway key that the
    /// embedded public key does not accept.
    /// </summary>
    [Collection("LicenseCheckInfo")]
    public class LicenseTests
    {
        const string Body = "<license><licenseFrom>{0}</licenseFrom><licenseTo>01.01.2099</licenseTo><company Id=\"c\">ООО Ромашка</company></license>";

        static LicenseCheckResult Validate(string xml)
        {
            var path = Path.GetTempFileName();
            if (xml == null)
                File.Delete(path);
            else
                File.WriteAllText(path, xml);
            return new LicenseValidator(path, TestSettings.Configuration).AssertValidLicense();
        }

        static string Sign(string xml, string uri)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signed = new SignedXml(doc) { SigningKey = RSA.Create(1024) };
            var reference = new Reference(uri);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            return doc.OuterXml;
        }

        [Fact]
        public void MissingOrUnsignedLicenceIsRefused()
        {
            var missing = Validate(null);
            Assert.False(missing.HasLicense);
            Assert.Equal("Нет лицензии", missing.Message);

            var unsigned = Validate(string.Format(Body, "01.01.2020"));
            Assert.False(unsigned.HasLicense);
            Assert.Equal("Файл лицензии поврежден", unsigned.Message);
        }

        [Fact]
        public void SignatureOverAnotherElementOnlyIsRefused()
        {
            var result = Validate(Sign(string.Format(Body, "01.01.2020"), "#c"));
            Assert.False(result.HasLicense);
            Assert.Equal("Файл лицензии поврежден", result.Message);
        }

        [Fact]
        public void TamperedLicenceIsRefusedBeforeItsDatesAreRead()
        {
            var tampered = Sign(string.Format(Body, "01.01.2020"), "").Replace("ООО Ромашка", "ООО Лютик");
            var result = Validate(tampered);
            Assert.False(result.HasLicense);
            Assert.Equal("Файл лицензии поврежден", result.Message);

            // A date that ParseExact would throw on is never reached: the signature fails first.
            var badDates = Validate(Sign(string.Format(Body, "1.1.2020"), ""));
            Assert.Equal("Файл лицензии поврежден", badDates.Message);
        }

        [Fact]
        public void CheckLicenseRecordsEachCheck()
        {
            LicenseChecker1.Configuration = TestSettings.Configuration;
            using var db = TestSettings.Open();
            var before = DateTime.Now.AddSeconds(-1);

            LicenseChecker1.Validator = new LicenseValidator(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"), TestSettings.Configuration);
            LicenseChecker1.CheckLicense();
            Assert.Equal("Нет лицензии", LicenseChecker1.LicenseCheckResult.Message);

            LicenseChecker1.Validator = null;
            LicenseChecker1.CheckLicense();
            Assert.Equal("Не удалось проверить лицензию", LicenseChecker1.LicenseCheckResult.Message);

            var rows = db.GetTable<LicenseCheckInfo>().Where(x => x.LastCheckDate >= before).ToList();
            Assert.True(rows.Count >= 2);
            Assert.All(rows, r => Assert.False(r.HasLicense));
        }
    }
}
