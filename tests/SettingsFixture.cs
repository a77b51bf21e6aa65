/*
 * Holds the per-process fixture and the helpers that all three test classes use to control the
 * product's registry settings and to build mail items. The registry lives in a fresh GUID-named
 * folder under the temporary path, and Mono's registry is pointed there through
 * MONO_REGISTRY_PATH. HomeDir sits inside that folder, so dump files land there too. Tests write
 * values with SetValue, then either call Refresh to make the config singleton read them now or
 * wait for its registry monitor to notice the flushed write. Reset restores the default set and
 * forces a full read.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using AlmeZo.SMEX.Utilities;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Win32;
using Xunit;

namespace AlmeZo.SMEX.Tests
{
    // Every test shares the product's settings (one per process), written under a temporary
    // MONO_REGISTRY_PATH before they are first read, and disposed when the tests are done.
    public sealed class SettingsFixture : IDisposable
    {
        public const string KEY = @"SOFTWARE\AlmeZo\ScanMail for Exchange\CurrentVersion";
        /// <summary>
        /// The GUID in the name keeps separate runs from sharing a registry folder.
        /// </summary>
        public static readonly string RegistryPath = Path.Combine(Path.GetTempPath(), "smex-tests-" + Guid.NewGuid());
        /// <summary>
        /// Ends with a forward slash, and the tests compare Settings.HomeDir with this exact
        /// string.
        /// </summary>
        public static readonly string HomeDir = Path.Combine(RegistryPath, "home") + "/";

        public SettingsFixture()
        {
            // Creating HomeDir also creates RegistryPath, its parent.
            Directory.CreateDirectory(HomeDir);
            // Set before Reset writes the first value, so every key goes under RegistryPath.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
            Reset();
        }

        // The code's defaults, as shipped, with HomeDir in the temporary folder, read by force.
        public static void Reset()
        {
            // CreateSubKey creates the product key on first use and opens it for writing on later
            // calls.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY))
            {
                key.SetValue("HomeDir", HomeDir);
                key.SetValue("SmtpDumpLevel", 0);
                // Stored as a QWord: 30 MiB is 31457280 bytes.
                key.SetValue("MaxAllowedSmtpMessageSize", 30L * 1024 * 1024, RegistryValueKind.QWord);
                key.SetValue("OverSizeSmtpMessageAction", 6);
                key.SetValue("ReloadTransportVSStamp", 0);
                key.SetValue("VirusScanStampVersion", 1);
                key.SetValue("VirusScanStampVendor", "ScanMail");
                key.SetValue("VirusScanMethod", 0);
                key.SetValue("iCRCTrustScanCredit", 2);
                key.SetValue("TransportLevelTrustScan", 0);
                key.SetValue("StoreLevelTrustScan", 1);
                key.SetValue("VirusScanStampMode", 1);
                key.SetValue("IsSkipJournalReportScanning", 1);
                key.SetValue("SkipScanSystemEmail", 1);
                // Flush writes the values to disk before the read that follows.
                key.Flush();
            }
            // Forced, so that values an unforced refresh skips, such as the stamp vendor and
            // version, are read as well.
            Refresh(true);
        }

        // Written to disk at once, as another process would, so that the monitor sees it.
        public static void SetValue(string name, object value, RegistryValueKind kind)
        {
            // OpenSubKey returns null when the key is missing, so Reset or the constructor must
            // have created it first.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY, true))
            {
                key.SetValue(name, value, kind);
                key.Flush();
            }
        }

        public static object GetValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY))
            {
                return key.GetValue(name);
            }
        }

        // utilE12TransportScanConfig reads the registry in its private RefreshRegistry.
        public static void Refresh(bool bForce)
        {
            // Reflection reaches the private instance method RefreshRegistry on the singleton and
            // passes bForce as its only argument.
            typeof(utilE12TransportScanConfig)
                .GetMethod("RefreshRegistry", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(utilE12TransportScanConfig.Instance, new object[] { bForce });
        }

        public static MailItem NewMailItem(string sBody, params string[] recipients)
        {
            // The To header lists the same addresses as the envelope, the Message-ID is the same
            // for every item, and the body ends with CRLF.
            string mime = "From: alice@example.org\r\nTo: " + string.Join(", ", recipients)
                + "\r\nSubject: Hello\r\nMessage-ID: <t1@example.org>\r\n\r\n" + sBody + "\r\n";
            MailItem mailItem = new MailItem(new MemoryStream(Encoding.ASCII.GetBytes(mime)), new RoutingAddress("alice@example.org"));
            foreach (string recipient in recipients)
            {
                mailItem.Recipients.Add(new RoutingAddress(recipient));
            }
            return mailItem;
        }

        public static string Content(MailItem mailItem)
        {
            // Reads the current MIME stream to its end, so headers the agents have added appear in
            // the text.
            return new StreamReader(mailItem.GetMimeReadStream()).ReadToEnd();
        }

        public void Dispose()
        {
            // Disposing the singleton stops its registry monitor thread before the folder it
            // watches is deleted.
            utilE12TransportScanConfig.Instance.Dispose();
            Directory.Delete(RegistryPath, true);
        }
    }

    /// <summary>
    /// xUnit creates one SettingsFixture for all classes marked with the Settings collection and
    /// runs them one after another, which the shared static settings require.
    /// </summary>
    [CollectionDefinition("Settings")]
    public class SettingsCollection : ICollectionFixture<SettingsFixture>
    {
    }
}
