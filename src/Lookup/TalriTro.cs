#pragma warning disable 1591

namespace Lookup
{
    using System;
    using System.Diagnostics;
    using System.Security.Cryptography;
    using System.Reflection;
    using System.Runtime;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    ///A class for detecting common attackers tools used while reversing your code.
    ///</summary>
    internal class DebuggerDetector
    {
        private static bool debuggerWindowFound;

        internal const uint QueryInformationAccess = 0x400;

        /// <summary>
        /// Besides its name, this value sets the window-class buffer size in GetWindowClassName.
        /// </summary>
        internal const uint SecondaryAccessFlags = 0x40;

        internal const int NoFlags = 0;

        #region externals
        [DllImport("kernel32.dll", EntryPoint="SetLastError", ExactSpelling=true)]
        internal static extern void SetLastError(uint errorCode);
        
        [DllImport("kernel32.dll", EntryPoint="CloseHandle", ExactSpelling=true)]
        internal static extern int CloseHandle(IntPtr handle);
        
        [DllImport("kernel32.dll", EntryPoint="OpenProcess", ExactSpelling=true)]
        internal static extern IntPtr OpenProcess(uint desiredAccess, int inheritHandle, uint processId);
        
        [DllImport("kernel32.dll", EntryPoint="GetCurrentProcessId", ExactSpelling=true)]
        internal static extern uint GetCurrentProcessId();
        
        /// <summary>
        /// Without ExactSpelling, CharSet.Auto lets the marshaler choose the wide or ANSI export.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint="LoadLibrary", CharSet=CharSet.Auto, SetLastError=true)]
        internal static extern IntPtr LoadLibrary(string fileName);
        
        [DllImport("kernel32.dll", EntryPoint="GetProcAddress", ExactSpelling=true, CharSet=CharSet.Ansi)]
        internal static extern QueryProcessInfoProc GetQueryProcessInfoProc(IntPtr module, string procName);
        
        [DllImport("kernel32.dll", EntryPoint="GetProcAddress", ExactSpelling=true, CharSet=CharSet.Ansi)]
        internal static extern QueryDebugPortProc GetQueryDebugPortProc(IntPtr module, string procName);
        
        [DllImport("kernel32.dll", EntryPoint="GetProcAddress", ExactSpelling=true, CharSet=CharSet.Ansi)]
        internal static extern IsDebuggerPresentProc GetIsDebuggerPresentProc(IntPtr module, string procName);
        
        [DllImport("kernel32.dll", EntryPoint="GetProcAddress", ExactSpelling=true, CharSet=CharSet.Ansi)]
        internal static extern ReturnIntProc GetReturnIntProc(IntPtr module, string procName);
        
        [DllImport("kernel32.dll", EntryPoint="GetProcAddress", ExactSpelling=true, CharSet=CharSet.Ansi)]
        internal static extern OutputDebugStringProc GetOutputDebugStringProc(IntPtr module, string procName);

        [DllImport("kernel32.dll", EntryPoint="GetProcAddress", ExactSpelling=true, CharSet=CharSet.Ansi)]
        internal static extern EnumWindowsProc GetEnumWindowsProc(IntPtr module, string procName);

        [DllImport("user32.dll", EntryPoint="GetClassName", CharSet=CharSet.Auto)]
        internal static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder className, int maxCount);

        #endregion
        #region direct
        
        /// <summary>
        /// Throws when a debugger is detected.
        /// </summary>
        internal static void ThrowIfDebugged()
        {
            if (IsDebuggerAttached())
            {
                string reason = StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(20183);
                throw new Exception(string.Format(StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(20200), reason));
            }
        }
        
        /// <summary>
        /// Check what we can check to detect the presence of a debugger.
        /// </summary>
        internal static bool IsDebuggerAttached()
        {
            // Any exception ends the checks and yields false, so a failing probe counts as "no
            // debugger".
            try
            {
                // Simple managed debugger check
                if (Debugger.IsAttached)
                {
                    return true;
                }
                
                // One module handle serves both of the following export lookups.
                IntPtr module = LoadLibrary(StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(20327));

                ReturnIntProc returnIntProc = GetReturnIntProc(module, StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(20352));
                // GetProcAddress yields a null delegate when the export is missing, so each
                // looked-up function is tested before it is called.
                if (null != returnIntProc)
                {
                    if (returnIntProc() != 0)
                    {
                        return true;
                    }
                }
                
                uint processId = GetCurrentProcessId();
                // 0x400 is the query-information access right. If the process cannot be opened,
                // this check is skipped and the later ones still run.
                IntPtr process = OpenProcess(QueryInformationAccess, NoFlags, processId);
                if (process != IntPtr.Zero)
                {
                    try
                    {
                        IsDebuggerPresentProc isDebuggerPresent = GetIsDebuggerPresentProc(module, StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(20387));
                        if (isDebuggerPresent != null)
                        {
                            int debuggerPresent = 0;
                            // Two conditions must hold: the call must succeed (nonzero) and the
                            // out flag must be set. A failed call never counts as detection.
                            if (isDebuggerPresent(process, ref debuggerPresent) != 0 && debuggerPresent != 0)
                            {
                                return true;
                            }
                        }
                    }
                    finally
                    {
                        // The handle is closed even when the method returns true from inside the
                        // try.
                        int ign1 = CloseHandle(process);
                    }
                }
                
                // Closing an invalid handle throws while a debugger is attached
                bool closeFailed = false;
                try
                {
                    // Only an exception counts here. The return value is ignored, so a plain
                    // failure code does not trip this check.
                    int re = CloseHandle(new IntPtr(-1));
                }
                catch
                {
                    closeFailed = true;
                }
                if (closeFailed)
                {
                    return true;
                }
                
                // Look for windows that belong to known debuggers
                try
                {
                    // Failures in window enumeration are swallowed by the catch below, so the
                    // method still reaches its final false.
                    IntPtr windowModule = LoadLibrary(StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(20440));
                    EnumWindowsProc enumWindows = GetEnumWindowsProc(windowModule, StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(20461));
                    if (enumWindows != null)
                    {
                        // The callback can report only through this static flag, so it is cleared
                        // before every enumeration.
                        debuggerWindowFound = false;
                        int enumResult = enumWindows(new WindowEnumCallback(CheckWindowClass), IntPtr.Zero);
                        if (debuggerWindowFound)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
            return false;
        }
        #endregion
        #region helpers
        
        /// <summary>
        /// This could be considered as native code detection,
        /// The user would run our app on ollydbg, winddbg, ...etc,
        /// and we are checking if window running belongs to a debugger.
        /// </summary>
        private static int CheckWindowClass(IntPtr wnd, IntPtr lParam) 
        {
            string[] debuggerClassNames = {
                StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(20168),
            };
            string className = GetWindowClassName(wnd);
            foreach (string debuggerClassName in debuggerClassNames)
            {
                // The comparison is case-sensitive (ignoreCase is false), so the class name must
                // match exactly.
                if (string.Compare(className, debuggerClassName, false) == 0)
                {
                    debuggerWindowFound = true;
                    // Returning 0 tells EnumWindows to stop at the first match. Returning 1 keeps
                    // it going.
                    return 0;
                }
            }
            return 1;
        }
        
        /// <summary>
        /// Helper method
        /// </summary>
        internal static string GetWindowClassName(IntPtr hWnd)
        {
            // (byte)0x40 gives a capacity of 64 characters. GetClassName cuts longer class names
            // to fit, and a cut name will not match a longer entry.
            System.Text.StringBuilder className = new System.Text.StringBuilder((byte)SecondaryAccessFlags);
            int length = GetClassName(hWnd, className, className.Capacity);
            return className.ToString();
        }
        #endregion
        #region structs
        /// <summary>
        /// The layout is sequential and passed by reference as a class, so these six pointer-sized
        /// fields must keep this order and count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class ProcessBasicInformation
        {
            internal IntPtr ExitStatus = IntPtr.Zero;
            internal IntPtr PebBaseAddress = IntPtr.Zero;
            internal IntPtr AffinityMask = IntPtr.Zero;
            internal IntPtr BasePriority = IntPtr.Zero;
            internal IntPtr UniqueProcessId = IntPtr.Zero;
            internal IntPtr InheritedFromUniqueProcessId = IntPtr.Zero;
        }
        #endregion
        #region delegates
        internal delegate void OutputDebugStringProc([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPStr)] string lpOutputString);
        
        internal delegate int QueryProcessInfoProc(IntPtr ProcessHandle, int ProcessInformationClass, DebuggerDetector.ProcessBasicInformation ProcessInformation, uint ProcessInformationLength, out uint ReturnLength);
        internal delegate int QueryDebugPortProc(IntPtr ProcessHandle, int ProcessInformationClass, out uint debugPort, uint ProcessInformationLength, out uint ReturnLength);
        /// <summary>
        /// The native function reports through the ref flag. Its return value shows only whether
        /// the call succeeded.
        /// </summary>
        internal delegate int IsDebuggerPresentProc(IntPtr hProcess, ref int pbDebuggerPresent);
        internal delegate int ReturnIntProc();
        
        internal delegate int EnumWindowsProc(DebuggerDetector.WindowEnumCallback lpEnumFunc, IntPtr lParam);
        internal delegate int WindowEnumCallback(IntPtr wnd, IntPtr lParam);
        #endregion
    }
}

namespace TalriTro
{
    using Lookup;
    using System;
    using System.Reflection;
    using System.Security.Cryptography;

    /// <summary>
    /// This class is used to generate a fingerprint to be used in software based licensing.
    /// The fingerprint is not random because, we need it to be the same all the time.
    ///
    /// The fingerprint is generated from the GUID attribute in your assembly.
    /// </summary>
    public class FingerPrint
    {
        /// <summary>
        /// This caches the last computed value. If a later call throws, the previous value (or
        /// empty) is returned.
        /// </summary>
        private static string fingerprint = String.Empty;

        /// <summary>
        /// Generates a fingerprint from the assembly GUID attribute.
        /// </summary>
        public static string Value()
        {
            try
            {
                // Try to get the current assembly GuidAttribute value
                object[] attributes = Assembly.GetAssembly(typeof(FingerPrint)).GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true);
                // When there is no Guid attribute, the result is empty and the cache is left
                // unchanged.
                if (attributes.Length == 0)
                {
                    return string.Empty;
                }
                // The GUID is lowercased first, so the attribute's letter case does not change the
                // fingerprint.
                fingerprint = HashWithSha1(((System.Runtime.InteropServices.GuidAttribute)attributes[0]).Value.ToLower());
            }
            catch
            {
            }
            return fingerprint;
        }
        
        /// <summary>
        /// Hash fingerprint using sha1.
        /// </summary>
        private static string HashWithSha1(string text)
        {
            SHA1 sha1 = SHA1.Create();
            // GUID text is hex digits and dashes, so ASCII encodes it without loss.
            System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
            byte[] bytes = encoding.GetBytes(text);
            // A SHA-1 hash is 20 bytes, which gives a 28-character base64 string ending in "=".
            string hash = Convert.ToBase64String(sha1.ComputeHash(bytes));
            return hash;
        }
        
        private static string FormatAsHexGroups(byte[] bytes)
        {
            System.String result = System.String.Empty;
            // The loop steps by 2, so only even-index bytes are written, each as two uppercase hex
            // digits. For 16 bytes, bytes 0,2,...,14 give 16 characters, with one separator after
            // the byte at index 6.
            for (int index = 0; index < bytes.Length; index += 2)
            {
                byte value = bytes[index];
                int lowNibble = value & 0xF;
                int highNibble = (value >> 4) & 0xF;
                if (highNibble > 9)
                {
                    // This maps 10..15 to 'A'..'F'. For example, 0xB - 10 + 'A' gives 'B'.
                    result += ((char)(highNibble - 10 + 'A')).ToString();
                }
                else
                {
                    result += highNibble.ToString();
                }
                if (lowNibble > 9)
                {
                    result += ((char)(lowNibble - 10 + 'A')).ToString();
                }
                else
                {
                    result += lowNibble.ToString();
                }
                // The separator goes after the bytes at indices 6, 14, 22 and so on, but never
                // after the final byte.
                if (((index + 2) != bytes.Length) && ((index + 2) % 8) == 0)
                {
                    result += StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(9271);
                }
            }
            return result;
        }
    }
}
namespace TalriTro
{
    using System;

    /// <summary>
    /// License terms class serve as a holder to interpret the license terms in the license file.
    /// </summary>
    public class LicenseTerms
    {
		private System.DateTime startDate;

		private string userName;

		private string productId;

		private string location;

		private string contactInfo;

		private System.DateTime endDate;

		private string productKey;

		private int licenseType;

        /// <summary>
        /// The starting date of the license
        /// </summary>
        public DateTime StartDate
        {
			get { return startDate; }
			set { startDate = value; }
		}

        /// <summary>
        /// Name of the licensed user
        /// </summary>
        public string UserName
        {
			get { return userName; }
			set { userName = value; }
		}

        /// <summary>
        /// Identifier of the product for which this licence was generated
        /// </summary>
        public string ProductID
        {
			get { return productId; }
			set { productId = value; }
		}

        /// <summary>
        /// Location of the user for which the licence is generated
        /// </summary>
        public string Location
        {
			get { return location; }
			set { location = value; }
		}

        /// <summary>
        /// Conatct information of the user
        /// </summary>
        public string ContactInfo
        {
			get { return contactInfo; }
			set { contactInfo = value; }
		}

        /// <summary>
        /// Expiration date of the license
        /// </summary>
        public DateTime EndDate
        {
			get { return endDate; }
			set { endDate = value; }
		}

        /// <summary>
        /// The product key of the license file
        /// </summary>
        public string ProductKey
        {
			get { return productKey; }
			set { productKey = value; }
		}

        /// <summary>
        /// The license type
        /// </summary>
        public int LicenseType
        {
			get { return licenseType; }
			set { licenseType = value; }
		}

        /// <summary>
        /// Decode the license terms fromthe license file
        /// </summary>
        public void Decode(System.Byte[] terms)
        {
            string s = System.Text.Encoding.UTF8.GetString(terms);
            string[] v = s.Split(new char[] { (char)10 });
            ProductID = v[0];
            EndDate = new DateTime(Int64.Parse(v[1]));
        }
    }
}
namespace TalriTro
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// This class is used to extract the necesary information from the license file
    /// </summary>
    public class VELTARALicense
    {
		private string licenseTerms;

		private string signature;

        /// <summary>
        /// Property to hold encrypted license terms
        /// </summary>
        public string LicenseTerms
        {
			get { return licenseTerms; }
			set { licenseTerms = value; }
		}
        
        /// <summary>
        /// Property to hold signature on the license terms
        /// </summary>
        public string Signature
        {
			get { return signature; }
			set { signature = value; }
		}
        
        /// <summary>
        /// Decode the license file input
        /// </summary>
        public static TalriTro.VELTARALicense Decode(System.Byte[] terms)
        {
            VELTARALicense result = new VELTARALicense();
            string s = System.Text.Encoding.UTF8.GetString(terms);
            // Fewer than two newline-separated parts throws IndexOutOfRangeException. Anything
            // after the second line is ignored.
            string[] v = s.Split(new char[] { (char)10 });
            result.LicenseTerms = v[0];
            result.Signature = v[1];
            return result;
        }
    }
}
namespace TalriTro
{
    using Lookup;
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Main authorization class used for license verfication
    /// </summary>
    public class Authorization
    {
        private static string licenseKey;
        
        /// <summary>
        /// Set the key for the license checking
        /// </summary>
        public static void SetKey(string key)
        {
            // The key is not checked here. Null, empty or malformed keys fail only when
            // EnsureAuthorized runs.
            licenseKey = key;
        }

        /// <summary>
        /// Get the GUID attribute from the current assembly, this can be used for licensing
        /// </summary>
        private static string GetAssemblyGuid()
        {
            // Try to get the current assembly GuidAttribute value
            object[] attributes = System.Reflection.Assembly.GetAssembly(typeof(Authorization)).GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), true);
            if (attributes.Length == 0)
            {
                return string.Empty;
            }
            System.Runtime.InteropServices.GuidAttribute guidAttribute = (System.Runtime.InteropServices.GuidAttribute)attributes[0];
            return guidAttribute.Value.ToLower();
        }
        
        internal static void EnsureAuthorized()
        {
            // A missing key throws the same message as terms that fail verification.
            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new Exception(StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(9274));
            }
            CheckLicense(licenseKey);
        }
        
        /// <summary>
        /// Check to see of the license file is valid
        /// </summary>
        private static void CheckLicense(string encodedLicense)
        {
            // The key is base64 of two newline-separated lines. Each line is itself base64 and is
            // decoded inside VerifyLicense.
            LicenseTerms terms = VerifyLicense(TalriTro.VELTARALicense.Decode(System.Convert.FromBase64String(encodedLicense)));
            if (terms != null)
            {
                // If the license type is time independent then ignore time checking
                if (terms.LicenseType == 1)
                {
                    return;
                }
                // Check if the license is still valid
                DateTime now = DateTime.Now;
                // The comparison is inclusive, so the license is still valid when now equals
                // EndDate. CompareTo compares ticks and ignores DateTime.Kind, so local time is
                // compared against the stored ticks as they are.
                if (now.CompareTo(terms.EndDate) <= 0)
                {
                    // Check for the licensed product
                    if (GetAssemblyGuid().Equals(terms.ProductID, StringComparison.CurrentCulture) == false)
                    {
                        // If the product secret does not match then throw the following exception
                        throw new Exception(StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(9315) + terms.ProductID + StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(9382));
                    }
                    // The license file is just fine!! Go on and do what ever is required from you
                }
                else
                {
                    // License has expired.... 
                    throw new Exception(StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(9385) + terms.EndDate.ToShortDateString());
                }
            }
            else
            {
                // Something is wrong with the license terms .... 
                throw new Exception(StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(9274));
            }
        }
        
        /// <summary>
        /// Verify the license file using the public key, if the file was really signed by us
        /// no changes would have taken place.
        /// </summary>
        private static LicenseTerms VerifyLicense(VELTARALicense license)
        {
            string encryptionAlgorithm = StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(3410);
            string hashAlgorithm = StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(4673);
            // Retrieve public key X509 certificate from VELTARA authorization assembly .... 
            System.Byte[] termsHash = null;
            Org.BouncyCastle.X509.X509CertificateParser parser = new Org.BouncyCastle.X509.X509CertificateParser();
            // The certificate is parsed from the embedded resource on every check, and its public
            // key does the verifying.
            Org.BouncyCastle.X509.X509Certificate certificate = parser.ReadCertificate(TalriTro.Properties.Resources.VELTARALicenseKeyGenerator);
            // Verify the terms on the license
            byte[] terms = System.Convert.FromBase64String(license.LicenseTerms);
            byte[] signature = System.Convert.FromBase64String(license.Signature);
            // Apply hash algorithm on the license terms first .... 
            Org.BouncyCastle.Crypto.IDigest digest = Org.BouncyCastle.Security.DigestUtilities.GetDigest(hashAlgorithm);
            digest.BlockUpdate(terms, 0, terms.Length);
            termsHash = Org.BouncyCastle.Security.DigestUtilities.DoFinal(digest);
            // Concatenate hash algorithm with the encryption algorithm .....
            Org.BouncyCastle.Crypto.ISigner signer = Org.BouncyCastle.Security.SignerUtilities.GetSigner(hashAlgorithm + StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(3401) + encryptionAlgorithm);
            signer.Init(false, certificate.GetPublicKey());
            // The signer gets the digest, not the raw terms, so it hashes again. A license
            // verifies only if it was signed over these digest bytes with the same algorithm pair.
            signer.BlockUpdate(termsHash, 0, termsHash.Length);
            if (signer.VerifySignature(signature))
            {
                TalriTro.LicenseTerms result = new TalriTro.LicenseTerms();
                // Terms are decoded only after the signature check passes, so no unsigned text
                // reaches the date or product checks.
                result.Decode(System.Convert.FromBase64String(license.LicenseTerms));
                return result;
            }
            // Something is really wrong with the terms on the license .... we just can't use it!!
            throw new Exception(StringTable.c4d0e3d3bd1fad77dfc944be6990265e7(9274));
        }

    }
}
