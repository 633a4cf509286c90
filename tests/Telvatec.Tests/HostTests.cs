/*
 * Checks host pieces that need no dongle: MainSettings.xml and its completion, the licence checker
 * with licences signed by a newly made key, logging through its config file and the CSV fallback,
 * and the ordered dictionary. The settings and licence tests write into the shared folder under
 * CommonApplicationData. The licence test first deletes every .lic file there. The CSV test starts
 * the example host as a separate mono process and talks to it over standard input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Telvatec.Common.Collections;
using Telvatec.Common.Logging;
using Telvatec.Mdm.Interface;
using Telvatec.Mdm.Plugins;
using Xunit;

namespace Telvatec.Tests
{
    /// <summary>
    /// What the service's host reaches without a dongle: global settings, licence, logging.
    /// </summary>
    public class HostTests
    {
        private static readonly string MdmFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TELVATEC GmbH", "mdm");

        [Fact]
        public void B11_MainSettingsAreReadAtStartCompletedAndWritten()
        {
            Directory.CreateDirectory(MdmFolder);
            var file = Path.Combine(MdmFolder, "MainSettings.xml");
            // Only two values are written, so the test can check the rest being filled in.
            new XElement("DataItem",
                new XElement("AutoDisableDevicesTimeout", new XElement("value", "45")),
                new XElement("OnlyRequestedMeasurements", new XElement("value", "True"))).Save(file);

            // The non-public constructor gives a fresh instance that reads the file just written;
            // Database.Instance is not used here.
            var database = (Database)Activator.CreateInstance(typeof(Database), true);

            Assert.Equal(45, database.AutoDisableDevicesTimeout);
            Assert.True(database.OnlyRequestedMeasurements);
            // Values absent from the file: AutoDisableDevices must be false and PresetOutput a
            // single empty string.
            Assert.False(database.AutoDisableDevices);
            Assert.Equal(new[] { "" }, database.ParameterList["PresetOutput"]);
            // Missing entries must be written back within 6 s, shown by an element the test never
            // wrote.
            Assert.True(Wait.Until(() => File.ReadAllText(file).Contains("<AutoDisableDevicesOnLogOff>"), 6000));
            database.AutoDisableDevices = true;
            database.SaveSettings();
            // Polled, since the saved file may appear later.
            Assert.True(Wait.Until(() => XElement.Load(file).Element("AutoDisableDevices").Value == "True", 6000));
            File.Delete(file);
        }

        /// <summary>
        /// Signs the compact text before Signature is added. These are the same bytes the stub's
        /// SignedData rebuilds, because Load drops the indentation and SignedData removes
        /// Signature. With the right key, only the key or the expiry could then make such a licence
        /// fail.
        /// </summary>
        private static string LicenceFile(string type, DateTime expiration, ECPrivateKeyParameters key)
        {
            var licence = new XElement("License",
                new XElement("Id", Guid.NewGuid()),
                new XElement("Type", type),
                new XElement("Expiration", expiration.ToString("r")),
                new XElement("ProductFeatures", new XElement("Feature", new XAttribute("name", "BlueDat"), "yes")),
                new XElement("LicenseAttributes",
                    new XElement("Attribute", new XAttribute("name", "ActivationKey"), "00000000-00000000-00000000-00000000"),
                    new XElement("Attribute", new XAttribute("name", "LicenseVersion"), "1.0")));
            var signer = SignerUtilities.GetSigner("SHA256withECDSA");
            signer.Init(true, key);
            var data = Encoding.UTF8.GetBytes(licence.ToString(SaveOptions.DisableFormatting));
            signer.BlockUpdate(data, 0, data.Length);
            licence.Add(new XElement("Signature", Convert.ToBase64String(signer.GenerateSignature())));
            return licence.ToString();
        }

        [Fact]
        public void B13_WithoutTheMakersSignatureTheServiceStaysInDemoMode()
        {
            Directory.CreateDirectory(MdmFolder);
            // Removes every licence in the folder, not only test files, so the checker starts with
            // none.
            foreach (var old in Directory.GetFiles(MdmFolder, "*.lic"))
                File.Delete(old);

            var checker = new LicenseChecker();
            checker.LoadLicense();
            // With no licence the test assembly still counts as licensed, but the plugin's
            // assembly and the BlueDat feature do not.
            Assert.True(checker.IsDemoMode);
            Assert.False(checker.IsProductFeatureLicensed("BlueDat"));
            Assert.True(checker.IsLicensed(typeof(HostTests).Assembly));
            Assert.False(checker.IsLicensed(typeof(BlueDatPlugin).Assembly));

            // A newly generated P-256 key, so neither licence carries the maker's signature.
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
            var otherKey = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
            var licencePath = Path.Combine(MdmFolder, "test.lic");
            try
            {
                // One licence is in date and Standard, the other an expired Trial; both must keep
                // demo mode. Each gets a new checker, so nothing carries over from the previous
                // load.
                foreach (var licence in new[] { LicenceFile("Standard", DateTime.UtcNow.AddYears(1), otherKey), LicenceFile("Trial", DateTime.UtcNow.AddDays(-1), otherKey) })
                {
                    File.WriteAllText(licencePath, licence);
                    checker = new LicenseChecker();
                    checker.LoadLicense();
                    Assert.True(checker.IsDemoMode);
                    Assert.False(checker.IsProductFeatureLicensed("BlueDat"));
                }
            }
            finally
            {
                File.Delete(licencePath);
            }
        }

        [Fact]
        public void C1_LoggerWritesThroughTheExportedConfig()
        {
            var logger = LogManager.GetLogger();
            // Named after this app domain's friendly name; the logs are expected in a Logs folder
            // beside it.
            var configFile = Path.ChangeExtension(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "TELVATEC GmbH", "Common", "Logging", AppDomain.CurrentDomain.FriendlyName), ".config");
            Assert.True(File.Exists(configFile));
            var logs = Path.Combine(Path.GetDirectoryName(configFile), "Logs");
            Func<string, bool> logged = text => Directory.Exists(logs) && Directory.GetFiles(logs).Any(f => File.ReadAllText(f).Contains(text));

            // A new GUID per run, so lines from older runs cannot match.
            var shown = Guid.NewGuid().ToString("N");
            logger.Info("shown {0}", shown);
            Assert.True(Wait.Until(() => logged(shown), 5000));
            LogManager.Enabled = false;
            var hidden = Guid.NewGuid().ToString("N");
            logger.Error("hidden {0}", hidden);
            // Logging is switched back on before the assert, so a failure does not leave it off
            // for other tests.
            LogManager.Enabled = true;
            Assert.False(logged(hidden));
        }

        [Fact]
        public void C1_WithoutAUsableConfigTheCsvFallbackIsUsed()
        {
            // A folder where the config file belongs makes its export fail in the example host;
            // the exported file comes back on the next start.
            var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TELVATEC GmbH", "Common", "Logging", "BlueDatExample.config");
            var csvFolder = Path.Combine(Path.GetTempPath(), "TELVATEC GmbH", "Logs");
            if (File.Exists(configPath))
                File.Delete(configPath);
            // A folder in place of the config file, as the comment above describes.
            Directory.CreateDirectory(configPath);
            try
            {
                // Files written up to a second before this time also count.
                var start = DateTime.Now;
                var host = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono",
                    "\"" + StandIn.Root + "/examples/BlueDatExample/bin/Debug/net48/BlueDatExample.exe\"") { UseShellExecute = false, RedirectStandardInput = true });
                // The host is told to quit through standard input and must exit within 30 s.
                host.StandardInput.WriteLine("quit");
                Assert.True(host.WaitForExit(30000));
                // The file is read as UTF-16 text and must mention the Database type.
                Assert.Contains(Directory.GetFiles(csvFolder, "*.csv"), f => File.GetLastWriteTime(f) >= start.AddSeconds(-1)
                    && Encoding.Unicode.GetString(File.ReadAllBytes(f)).Contains("Telvatec.Mdm.Interface.Database"));
            }
            finally
            {
                // A plain, non-recursive delete of the empty folder.
                Directory.Delete(configPath);
            }
        }

        [Fact]
        public void OrderedDictionaryKeepsInsertionOrder()
        {
            // The trace: c1 a2 b3; removing "A" ignores case and takes a; d is appended; "C"
            // updates c in place, keeping key "c"; a is appended last. That gives c5 b3 d4 a6, and
            // adding "B" clashes with b.
            var dictionary = new OrderedDictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { "c", 1 }, { "a", 2 }, { "b", 3 } };
            dictionary.Remove("A");
            dictionary["d"] = 4;
            dictionary["C"] = 5;
            dictionary.Add("a", 6);
            Assert.Equal(new[] { "c", "b", "d", "a" }, dictionary.Keys);
            Assert.Equal(new[] { 5, 3, 4, 6 }, dictionary.Values);
            Assert.Equal("d", dictionary.ElementAt(2).Key);
            Assert.Throws<ArgumentException>(() => dictionary.Add("B", 7));
        }
    }
}
