/*
 * Decides whether the program runs licensed or in demo mode, and answers questions about which
 * features are licensed. LoadLicense takes the first .lic file in the common application data
 * folder and checks it with Portable.Licensing against the embedded public key. It then compares
 * the license's activation key with a key computed from this machine's motherboard UUID and host
 * name. The license is kept only when all of these checks pass. IsLicensed and
 * IsProductFeatureLicensed read that stored license, so they report nothing as licensed until
 * LoadLicense has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Net;
using System.Security.Cryptography;

using Telvatec.Common.Logging;

using Portable.Licensing;
using Portable.Licensing.Validation;

using System.IO;
using System.Reflection;

namespace Telvatec.Mdm.Interface
{
    public class LicenseChecker
    {
        private static Logger _logger = LogManager.GetLogger();

        /// <summary>
        /// Set only by a fully successful LoadLicense; while it is null, every feature query
        /// returns false.
        /// </summary>
        private License _license;

        private string _publicKey = 
            "MIIBKjCB4wYHKoZIzj0CATCB1wIBATAsBgcqhkjOPQEBAiEA/////wAAAAEAAAAAAAAAAAAAAAD///////////////8wWwQg/////wAAAAEAAAAAA" +
            "AAAAAAAAAD///////////////wEIFrGNdiqOpPns+u9VXaYhrxlHQawzFOw9jvOPD4n0mBLAxUAxJ02CIbnBJNqZnjhE50mt4GffpAEIQNrF9Hy4SxCR" +
            "/i85uVjpEDydwN9gS3rM6D0oTlF2JjClgIhAP////8AAAAA//////////+85vqtpxeehPO5ysL8YyVRAgEBA0IABGvs4NxY58Cp3Mgt7XcelL/qV9uLYnvZg" +
            "SukdS8g2yb+KLrP1jOOQj6ubguu9DR6jOlvJV09tYZEEcHPqOqYUZo=";


        private bool _isDemoMode = false;
        public bool IsDemoMode
        {
            get { return _isDemoMode; }
            private set { _isDemoMode = value; }
        }


        /// <summary>
        /// LoadLicense sets -1 whenever the license is rejected.
        /// </summary>
        private int _numberOfAllowedDevices = -1;
        public int NumberOfAllowedDevices
        {
            get { return _numberOfAllowedDevices; }
            private set { _numberOfAllowedDevices = value; }
        }

        private string _licensePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            + @"\TELVATEC GmbH\mdm\";

        public LicenseChecker()
        {
            _logger.Trace("Constructor");
        }


        /// <summary>
        /// Every rejection path falls through to the demo-mode lines at the end: no .lic file, a
        /// load error caught below, a validation failure or a key mismatch. Only a matching machine
        /// key returns early.
        /// </summary>
        public void LoadLicense()
        {
            _logger.Trace("LoadLicense()");

            License license = null;

            string licenseFilePath = GetLicenseFile(this._licensePath);
            if (licenseFilePath != null)
            {
                FileStream fileStream = null;
                try
                {
                   fileStream = new FileStream(licenseFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                   using (TextReader textReader = new StreamReader(fileStream))
                   {
                       // "FileStream" is now expended by "License.Load", 
                       // we clear the object and prevent closing it in the "finally" block
                       fileStream = null;
                       license = License.Load(textReader);
                   }
                }
                catch (Exception ex)
                {
                    _logger.ErrorException(ex, "Error loading license file from {0}: {1}", this._licensePath, ex.Message);
                }
                finally
                {
                    if (fileStream != null)
                        fileStream.Dispose();
                }
            }

            // The expiration date is checked only for trial licenses, while the signature is
            // checked for every license. ToList runs the validation once, so the logging loop and
            // the Any check see the same failures.
            if (license != null)
            {
                // validate license
                IList<IValidationFailure> validationFailures = license.Validate()
                    .ExpirationDate()
                    .When(lic => lic.Type == LicenseType.Trial)
                    .And()
                    .Signature(this._publicKey)
                    .AssertValidLicense().ToList();

                foreach (var validationFailure in validationFailures)
                {
                    _logger.Debug(validationFailure.GetType().Name + ": " + validationFailure.Message + " - " + validationFailure.HowToResolve);
                }

                if (!validationFailures.Any())
                {
                    // license is valid, now verify hash

                    var expectedPublicKey = license.AdditionalAttributes.Get("ActivationKey").Replace("-", "");
					var expectedVersion = license.AdditionalAttributes.Get("LicenseVersion");
                    // Dashes are stripped from both keys, so the comparison works whether or not
                    // either key is written in dash-separated groups.
                    var actualKey = GetRegistrationKeyFromMachine(new Version(expectedVersion)).Replace("-", "");
                    if (expectedPublicKey == actualKey)
                    {
                        _logger.Info("License valid!");
                        this._license = license;
                        return;
                    }
                }
            }

            _logger.Warn("Invalid License!!");
            this.IsDemoMode = true;
            this.NumberOfAllowedDevices = -1;
        }

        /// <summary>
        /// An assembly counts as usable if it is marked license-free, or if any one feature listed
        /// in its features attribute is in the loaded license. Only the first attribute of each
        /// kind is read, and an assembly with neither attribute is not licensed.
        /// </summary>
        public bool IsLicensed(Assembly asmLoad)
        {
            bool isLicenseFree = false;
            var licenseFree = asmLoad.GetCustomAttributes(typeof(TelvatecProductLicenseFree), false).Cast<TelvatecProductLicenseFree>().ToArray();
            if (licenseFree.Length > 0)
                isLicenseFree = licenseFree[0].IsLicenseFree;

            bool hasProductFeatures = false;
            if(!isLicenseFree)
            {
                var productFeaturesAttribute = asmLoad.GetCustomAttributes(typeof(TelvatecProductFeatures), false).Cast<TelvatecProductFeatures>().ToArray();

                if(productFeaturesAttribute.Length > 0)
                    hasProductFeatures = productFeaturesAttribute[0].ProductFeatures.Any(feature => IsProductFeatureLicensed(feature));
            }

            return isLicenseFree || hasProductFeatures;
        }

        public bool IsProductFeatureLicensed(string productFeature)
        {
            bool productFeatureIsLicensed = false;
            if (_license != null)
                productFeatureIsLicensed = _license.ProductFeatures.Contains(productFeature);

            return productFeatureIsLicensed;
        }

        public string GetProductFeatureValue(string productFeature)
        {
            return "";

        }

        private string GetLicenseFile(string path)
        {
            _logger.Trace("GetLicenseFile(path: {0})", path);

            // When several .lic files exist, the first one Directory.GetFiles returns is used and
            // the rest are ignored.
            string[] licensePaths = Directory.GetFiles(path, "*.lic");
            if (licensePaths.Length > 0)
            {
                _logger.Debug("GetLicenseFile returns {0}", licensePaths[0]);
                return licensePaths[0];
            }

            return null;
        }

        /// <summary>
        /// The key is the MD5 hash of the motherboard UUID followed by the host name, encoded as
        /// ASCII and formatted by ConvertMD5ToString. It therefore changes if either the board UUID
        /// or the host name changes.
        /// </summary>
        public string GetRegistrationKeyFromMachine(Version version)
        {
            return ConvertMD5ToString(CalculateMD5Hash(MotherboardUUID + Hostname));
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits and appends a dash after every fourth byte.
        /// For MD5's 16 bytes this gives four groups of eight hex digits, and the dash added after
        /// the last byte is removed at the end.
        /// </summary>
        private static string ConvertMD5ToString(byte[] hash)
        {
            var result = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                result.Append(hash[i].ToString("X2"));

                if ((i + 1) % 4 == 0)
                    result.Append("-");
            }

            result.Remove(result.Length - 1, 1);

            return result.ToString();
        }

        private static byte[] CalculateMD5Hash(string input)
        {
            MD5 md5 = MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            return md5.ComputeHash(inputBytes);
        }

        private static string Hostname
        {
            get { return Dns.GetHostName(); }
        }
        /// <summary>
        /// Reads the UUID of the first Win32_ComputerSystemProduct instance that WMI returns, or an
        /// empty string if there is none.
        /// </summary>
        private static string MotherboardUUID
        {
            get
            {
                var result = string.Empty;
                var mbs = new ManagementClass("Win32_ComputerSystemProduct");
                var moc = mbs.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    result = mo.Properties["UUID"].Value.ToString();
                    break;
                }
                return result;
            }
        }
    }
}
