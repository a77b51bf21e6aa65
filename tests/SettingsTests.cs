/*
 * Checks how the config singleton reads the product key. It covers the value types it accepts, the
 * values it keeps when a read fails, the stamp values it reloads only on request, the stamp
 * version it derives, and the monitor that reloads changes by itself. Each test begins from Reset,
 * writes values with SetValue, and then calls Refresh (false for an ordinary read, true for a
 * forced one) or waits for the monitor. The last tests exercise a standalone utilRegistryMonitor
 * and the AVStamp text built from the stamp settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using AlmeZo.SMEX.Utilities;
using Microsoft.Win32;
using Xunit;

namespace AlmeZo.SMEX.Tests
{
    [Collection("Settings")]
    public class SettingsTests
    {
        /// <summary>
        /// Fetches the singleton on every access.
        /// </summary>
        private static utilE12TransportScanConfig Settings
        {
            get { return utilE12TransportScanConfig.Instance; }
        }

        public SettingsTests()
        {
            SettingsFixture.Reset();
        }

        [Fact]
        public void ValuesAreReadFromTheProductKey()
        {
            // Every value here differs from Reset's default, so each assertion proves the value
            // was read.
            SettingsFixture.SetValue("HomeDir", @"d:\smex\", RegistryValueKind.String);
            SettingsFixture.SetValue("SmtpDumpLevel", 1, RegistryValueKind.DWord);
            SettingsFixture.SetValue("OverSizeSmtpMessageAction", 103, RegistryValueKind.DWord);
            SettingsFixture.SetValue("TransportLevelTrustScan", 1, RegistryValueKind.DWord);
            SettingsFixture.SetValue("StoreLevelTrustScan", 0, RegistryValueKind.DWord);
            SettingsFixture.SetValue("VirusScanStampMode", 3, RegistryValueKind.DWord);
            SettingsFixture.SetValue("IsSkipJournalReportScanning", 0, RegistryValueKind.DWord);
            // An unforced refresh is enough for these values.
            SettingsFixture.Refresh(false);

            Assert.Equal(@"d:\smex\", Settings.HomeDir);
            Assert.True(Settings.DumpMailBetweenTransportScan);
            Assert.Equal(103, Settings.DefaultOverSizeMailAction);
            Assert.True(Settings.TrustTransportScan);
            Assert.False(Settings.TrustStoreScan);
            Assert.Equal(3, Settings.VirusScanStampMode);
            Assert.False(Settings.IsSkipJournalReport);
        }

        [Fact]
        public void MissingValueOrValueOfAnotherTypeKeepsTheDefault()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsFixture.KEY, true))
            {
                // With HomeDir deleted, the setting keeps the value from the last read, which is
                // the fixture's HomeDir.
                key.DeleteValue("HomeDir");
                key.Flush();
            }
            // Both values are ignored: a string where a DWord is expected, and binary for the
            // stamp mode. The settings keep 6 and 1 from Reset.
            SettingsFixture.SetValue("OverSizeSmtpMessageAction", "103", RegistryValueKind.String);
            SettingsFixture.SetValue("VirusScanStampMode", new byte[] { 3 }, RegistryValueKind.Binary);
            SettingsFixture.Refresh(false);

            Assert.Equal(SettingsFixture.HomeDir, Settings.HomeDir);
            Assert.Equal(6, Settings.DefaultOverSizeMailAction);
            Assert.Equal(1, Settings.VirusScanStampMode);
        }

        [Fact]
        public void MaxAllowedSmtpMessageSizeIsReadAsDwordOrQword()
        {
            SettingsFixture.SetValue("MaxAllowedSmtpMessageSize", 1024, RegistryValueKind.DWord);
            SettingsFixture.Refresh(false);
            // A DWord of 1024 comes back widened to long.
            Assert.Equal(1024L, Settings.MaxMIMEStreamSize);

            // 5 GiB is 5368709120 bytes, which is beyond Int32, so only a QWord can hold it.
            SettingsFixture.SetValue("MaxAllowedSmtpMessageSize", 5L * 1024 * 1024 * 1024, RegistryValueKind.QWord);
            SettingsFixture.Refresh(false);
            Assert.Equal(5L * 1024 * 1024 * 1024, Settings.MaxMIMEStreamSize);
        }

        [Fact]
        public void StampValuesAreReloadedOnlyWhenAskedAndTheRequestIsCleared()
        {
            SettingsFixture.SetValue("VirusScanStampVendor", "Other", RegistryValueKind.String);
            SettingsFixture.SetValue("VirusScanStampVersion", 9, RegistryValueKind.DWord);
            // An unforced refresh leaves the vendor and version at their earlier values.
            SettingsFixture.Refresh(false);
            Assert.Equal("ScanMail", Settings.VirusScanStampVendor);
            Assert.Equal(1, Settings.VirusScanStampVersion);

            // The reload request makes the next unforced refresh pick up both values, and the flag
            // is then written back to the registry as 0.
            SettingsFixture.SetValue("ReloadTransportVSStamp", 1, RegistryValueKind.DWord);
            SettingsFixture.Refresh(false);
            Assert.Equal("Other", Settings.VirusScanStampVendor);
            Assert.Equal(9, Settings.VirusScanStampVersion);
            Assert.Equal(0, SettingsFixture.GetValue("ReloadTransportVSStamp"));
        }

        [Fact]
        public void StampVersionAddsTrustScanCreditOnlyForSmartScanInVariantVersionMode()
        {
            Assert.Equal(1, Settings.VirusScanStampVersion);

            // Method 1, together with Reset's credit of 2, version 1 and stamp mode 1, gives 201.
            // The refresh is forced because an unforced one does not re-read the stamp version.
            SettingsFixture.SetValue("VirusScanMethod", 1, RegistryValueKind.DWord);
            SettingsFixture.Refresh(true);
            Assert.Equal(201, Settings.VirusScanStampVersion);

            // In stamp mode 3 the credit is not added, so the version is back to 1.
            SettingsFixture.SetValue("VirusScanStampMode", 3, RegistryValueKind.DWord);
            SettingsFixture.Refresh(true);
            Assert.Equal(1, Settings.VirusScanStampVersion);
        }

        [Fact]
        public void ChangedValueIsReloadedByTheMonitorAndDisposeEndsItsThread()
        {
            // The config keeps its monitor in a private field, read here through reflection.
            utilRegistryMonitor monitor = (utilRegistryMonitor)typeof(utilE12TransportScanConfig)
                .GetField("m_RegistryMonitor", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Settings);
            Assert.True(monitor.IsMonitoring);
            // the monitor asks for the next notification only after it has refreshed the
            // settings: let the notifications of the writes before this test settle first
            Thread.Sleep(1000);

            SettingsFixture.SetValue("SmtpDumpLevel", 1, RegistryValueKind.DWord);
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms, for at most 30 s, until the monitor's reload shows the new dump
            // level.
            while (!Settings.DumpMailBetweenTransportScan && watch.Elapsed.TotalSeconds < 30)
            {
                Thread.Sleep(100);
            }
            Assert.True(Settings.DumpMailBetweenTransportScan);

            // Disposes the shared singleton; the fixture's Dispose calls Dispose on it again at
            // the end.
            Settings.Dispose();
            Assert.False(monitor.IsMonitoring);
        }

        [Fact]
        public void MonitorReportsErrorWhenItsThreadDies()
        {
            ManualResetEvent evtError = new ManualResetEvent(false);
            Exception error = null;
            // A separate monitor on the product key that watches value changes only.
            utilRegistryMonitor monitor = new utilRegistryMonitor(RegistryHive.LocalMachine, SettingsFixture.KEY,
                utilRegistryMonitor.RegChangeNotifyFilter.Value);
            // The handler that throws is what ends the monitor's thread.
            monitor.RegChanged += delegate { throw new InvalidOperationException("handler failed"); };
            monitor.Error += delegate(object sender, ErrorEventArgs e) { error = e.GetException(); evtError.Set(); };
            monitor.Start();
            // Gives the thread time to start waiting before the write happens.
            Thread.Sleep(200);

            SettingsFixture.SetValue("OverSizeSmtpMessageAction", 103, RegistryValueKind.DWord);
            // Waits up to 30 s for the Error event, whose exception is the one the handler threw.
            Assert.True(evtError.WaitOne(30000));
            Assert.Equal("handler failed", error.Message);
            // Lets the ending thread finish before IsMonitoring is checked.
            Thread.Sleep(200);
            Assert.False(monitor.IsMonitoring);
            monitor.Dispose();
        }

        [Fact]
        public void AVStampIsBuiltFromTheStampSettings()
        {
            hookXHeaderHelper helper = Settings.XHeaderHelper;

            // Vendor ScanMail and version 1 come from Reset, and the product text ends with a
            // semicolon.
            Assert.Equal("ScanMail;1;0;This mail has been scanned by AlmeZo ScanMail for Microsoft Exchange;", helper.GetVSValue(0));
            Assert.Equal("X-MS-Exchange-Organization-AVStamp-Mailbox", helper.GetVSHeader());
            // Only inequality is checked here: true and false give different header names, and the
            // trust scan header differs from the stamp header.
            Assert.NotEqual(helper.GetVAAnalyzedHeader(true), helper.GetVAAnalyzedHeader(false));
            Assert.NotEqual(helper.GetTrustScanHeader(), helper.GetVSHeader());
        }
    }
}
