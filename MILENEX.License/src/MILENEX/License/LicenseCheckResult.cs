/*
 * Holds a licence check outcome: the pass flag and an optional message, which the one-argument
 * constructor leaves null.
 */
namespace MILENEX.License
{
    public class LicenseCheckResult
    {
        public LicenseCheckResult(bool hasLicense)
        {
            HasLicense = hasLicense;
        }

        public LicenseCheckResult(bool hasLicense, string message)
        {
            HasLicense = hasLicense;
            Message = message;
        }

        public bool HasLicense { get; set; }
        public string Message { get; set; }
    }
}
