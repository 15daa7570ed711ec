/*
 * Checks a base64 license string whose decoded UTF-8 text is "terms|signature", both parts base64,
 * with the decoded terms being UTF-8 "productId|endTicks". Authorization keeps the key passed to
 * SetKey. ValidateLicense runs Key, which verifies the RSA signature against a generator
 * certificate held in the resources, then checks the expiry date and compares the product with the
 * lowercase GUID attribute of this assembly. A bad key ends in an exception, so a call that
 * returns means the license was accepted. FingerPrint derives a separate base64 SHA-1 of that same
 * GUID.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TalriTro.Properties;

namespace TalriTro
{
    public class VELTARALicenseResult
    {
        public string LicenseKey;
        public string Message;
        public int Status;
    }
    public class FingerPrint
    {

        public FingerPrint() { }

        /// <summary>
        /// Cache of the last computed value: Value overwrites it after each successful hash and
        /// returns it unchanged when reading or hashing fails, so a first failure yields the empty
        /// string.
        /// </summary>
        private static string fingerPrint = string.Empty;
        /// <summary>
        /// Gives an empty string when the assembly has no GuidAttribute; otherwise the base64 SHA-1
        /// of the lowercase GUID text, 28 characters for the 20-byte digest.
        /// </summary>
        public static string Value()
        {
            try
            {
                object[] attributes = System.Reflection.Assembly.GetAssembly(typeof(FingerPrint)).GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
                if (attributes.Length == 0)
                    return string.Empty;
                fingerPrint = HashSHA1(((System.Runtime.InteropServices.GuidAttribute)attributes[0]).Value.ToLower());
            }
            catch
            {
            }
            return fingerPrint;
        }

        /// <summary>
        /// ASCII is enough here because GUID text holds only hex digits and hyphens.
        /// </summary>
        private static string HashSHA1(string value)
        {
            SHA1 sha1 = SHA1.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] stream = null;
            string result = null;
            stream = sha1.ComputeHash(encoding.GetBytes(value));
            result = System.Convert.ToBase64String(stream);
            return result;
        }
        /// <summary>
        /// Writes each byte as two uppercase hex digits, high nibble first, with a hyphen after
        /// every second byte except at the end. For {0x1A, 0x2B, 0x3C}, bytes 0 and 1 give "1A2B",
        /// i + 1 = 2 adds "-", and byte 2 gives "3C", so the result is "1A2B-3C".
        /// </summary>
        private static string ToHex(byte[] buffer)
        {
            var result = string.Empty;
            for (var i = 0; i < buffer.Length; i++)
            {
                var a = buffer[i];
                var dgt = a & 0x0f;
                var msn = (a >> 4) & 0x0f;
                if (msn > 9)
                {
                    result += (char)(msn - 10 + 'A');
                }
                else
                {
                    // Adding the int appends its decimal text, which for 0 to 9 is the matching
                    // hex digit.
                    result += msn;
                }
                if (dgt > 9)
                {
                    result += (char)(dgt - 10 + 'A');
                }
                else
                {
                    result += dgt;
                }
                if (i + 1 != buffer.Length && (i + 1) % 2 == 0)
                    result += "-";
            }
            return result;
        }

        

    }
    public class LicenseTerms
    {
        private DateTime _startDate;
        private string _userName;
        private string _productID;
        private string _location;
        private string _contactInfo;
        private DateTime _endDate;
        private string _productKey;
        private int _licenseType;

        public DateTime StartDate { get => _startDate; set => _startDate = value; }
        public string UserName { get => _userName; set => _userName = value; }
        public string ProductID { get => _productID; set => _productID = value; }
        public string Location { get => _location; set => _location = value; }
        public string ContactInfo { get => _contactInfo; set => _contactInfo = value; }
        public DateTime EndDate { get => _endDate; set => _endDate = value; }
        public string ProductKey { get => _productKey; set => _productKey = value; }
        public int LicenseType { get => _licenseType; set => _licenseType = value; }

        /// <summary>
        /// Expects "productId|ticks", reading the second field as DateTime ticks, and ignores any
        /// later fields. Fewer than two fields throws IndexOutOfRangeException, and a non-numeric
        /// second field throws FormatException. Only ProductID and EndDate are set; the other
        /// properties keep their defaults.
        /// </summary>
        public void Decode(byte[] terms)
        {
            var str = Encoding.UTF8.GetString(terms);
            var jArray = str.Split('|');
            this.ProductID = jArray[0];
            this.EndDate = new DateTime(long.Parse(jArray[1]));
        }

    }
    public class VELTARALicense
    {
        private string _licenseTerms;
        private string _signature;

        public string LicenseTerms { get => _licenseTerms; set => _licenseTerms = value; }
        public string Signature { get => _signature; set => _signature = value; }

        /// <summary>
        /// Splits on "|" into the base64 terms and the base64 signature. Text without a "|" throws
        /// IndexOutOfRangeException, and any third field is dropped.
        /// </summary>
        public static VELTARALicense Decode(byte[] terms)
        {
            VELTARALicense result = new VELTARALicense();
            var str = Encoding.UTF8.GetString(terms);
            var jArray = str.Split('|');
            result.LicenseTerms = jArray[0];
            result.Signature = jArray[1];
            return result;
        }

    }

    public class Authorization
    {
        /// <summary>
        /// Written by SetKey and read by ValidateLicense; being static, one key serves the whole
        /// process.
        /// </summary>
        private static string licneseKey;
        public static void SetKey(string key)
        {
            licneseKey = key;
        }

        /// <summary>
        /// Unlike FingerPrint.Value, this returns the raw GUID in lower case, which is the form Key
        /// compares with ProductID.
        /// </summary>
        private static string GetFingerPrintKey()
        {
            object[] attributes = System.Reflection.Assembly.GetAssembly(typeof(Authorization)).GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
            if (attributes.Length == 0)
                return string.Empty;
            return ((System.Runtime.InteropServices.GuidAttribute)attributes[0]).Value.ToLower();
        }
        /// <summary>
        /// SetKey must be called first; a null or empty key fails before any decoding.
        /// </summary>
        internal static void ValidateLicense()
        {
            if (string.IsNullOrEmpty(licneseKey))
                throw new Exception("Giấy phép không chính xác");
            Key(licneseKey);
        }
        private static void Key(string license)
        {
            var terms = VELTARALicense.Decode(Convert.FromBase64String(license));
            var licenseTerms = VerifyLicenseTerms(terms);
            if (licenseTerms != null)
            {
                // LicenseType 2 accepts the license with no expiry or product check.
                if (licenseTerms.LicenseType == 2)
                    return;
                DateTime currentDate = DateTime.Now;
                var fingerPrint = GetFingerPrintKey();
                // The license stays valid up to and including the EndDate instant, compared
                // against local time.
                if (currentDate.CompareTo(licenseTerms.EndDate) <= 0)
                {
                    // The product check runs only for an unexpired license, so an expired one
                    // reports expiry even when the product differs. The comparison ignores case.
                    if (!fingerPrint.Equals(licenseTerms.ProductID, StringComparison.InvariantCultureIgnoreCase))
                    {
                        throw new Exception("Giấy phép này được tạo cho một sản phẩm khác: " + licenseTerms.ProductID + ".\n Vui lòng sử dụng đúng phiên bản dùng để tạo giấy phép!");
                    }
                }
                else
                {
                    throw new Exception("Giấy phép đã hết hạn sử dụng vào: " + licenseTerms.EndDate.ToShortDateString());
                }
            }
            else
            {
                throw new Exception("Giấy phép không chính xác");
            }
        }
        /// <summary>
        /// Either returns decoded terms or throws; a signature mismatch throws rather than
        /// returning null.
        /// </summary>
        private static LicenseTerms VerifyLicenseTerms(VELTARALicense license)
        {
            var provider = "RSA";
            var hash = "SHA1";
            byte[] hashData = null;
            X509CertificateParser parser = new X509CertificateParser();
            X509Certificate cerLicenseKeyGenerator = parser.ReadCertificate(Resources.VELTARALicenseKeyGenerator);
            byte[] msg = Convert.FromBase64String(license.LicenseTerms);
            byte[] signature = Convert.FromBase64String(license.Signature);

            // The terms are hashed with SHA-1 here and the SHA1withRSA signer hashes its input
            // again, so a valid signature must have been made over the 20-byte SHA-1 digest of the
            // terms, not over the terms themselves.
            IDigest digest = DigestUtilities.GetDigest(hash);
            digest.BlockUpdate(msg, 0, msg.Length);
            hashData = DigestUtilities.DoFinal(digest);

            ISigner signer = SignerUtilities.GetSigner(hash + "with" + provider);
            // Passing false sets the signer up to verify, using the generator certificate's public
            // key.
            signer.Init(false, cerLicenseKeyGenerator.GetPublicKey());

            signer.BlockUpdate(hashData, 0, hashData.Length);

            if (signer.VerifySignature(signature))
            {
                LicenseTerms licenseTerms = new LicenseTerms();
                // Decodes to the same bytes as msg, which are then parsed as "productId|ticks".
                licenseTerms.Decode(Convert.FromBase64String(license.LicenseTerms));
                return licenseTerms;
            }
            else
            {
                throw new Exception("Giấy phép không chính xác");
            }
        }
    }
}
