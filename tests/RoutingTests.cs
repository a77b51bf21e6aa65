/*
 * Drives the routing agent through submit and routing events on messages built by SettingsFixture,
 * and checks both the delivered branches and the scan log returned through ScanEngineScanLog. A
 * submitted message is scanned once with hook=0 and an empty policy. Routing then splits it by
 * recipient domain and scans each branch with hook=1 and that domain's policy. Each test starts
 * from the shared default settings and an emptied scan log, so each expected log holds only that
 * test's lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using AlmeZo.SMEX.hookE12TransportAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Xunit;

namespace AlmeZo.SMEX.Tests
{
    [Collection("Settings")]
    public class RoutingTests
    {
        // What the engine stand-in was given, one line a scan.
        [DllImport("ole32")]
        private static extern int ScanEngineScanLog(byte[] buffer, int size);

        /// <summary>
        /// Reads the log into a 64 KiB buffer and decodes only the byte count the call returns. The
        /// tests read it both to check it and to discard it, because each read returns only the
        /// lines written since the previous one; the empty read after a repeated routing shows
        /// this.
        /// </summary>
        private static string ScanLog()
        {
            byte[] buffer = new byte[65536];
            return Encoding.ASCII.GetString(buffer, 0, ScanEngineScanLog(buffer, buffer.Length));
        }

        /// <summary>
        /// Lists a branch's envelope recipients as address strings in their stored order, so
        /// Assert.Equal checks order as well as content.
        /// </summary>
        private static string[] Recipients(QueuedMessageEventSource branch)
        {
            return branch.MailItem.Recipients.Select(r => r.Address.ToString()).ToArray();
        }

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh agent from
        /// the factory.
        /// </summary>
        private readonly RoutingAgent m_Agent = new hookE12RoutingAgentFactory().CreateAgent(new SmtpServer());

        public RoutingTests()
        {
            // Restores the defaults a previous test may have changed, then drains the scan log so
            // this test's expectations start empty.
            SettingsFixture.Reset();
            ScanLog();
        }

        [Fact]
        public void EachDomainIsDeliveredOnItsOwnBranchWithItsPolicyAndEicarIsDeleted()
        {
            // Two recipients at x.com and one at y.com, so routing must yield two domain groups.
            MailItem mailItem = SettingsFixture.NewMailItem("hello", "a@x.com", "b@y.com", "c@x.com");

            Assert.False(m_Agent.RaiseSubmittedMessage(mailItem).IsDeleted);
            IList<RoutedMessageEventSource> branches = m_Agent.RaiseRoutedMessage(mailItem);

            // The y.com branch comes first, and both x.com recipients stay together in their
            // original order.
            Assert.Equal(2, branches.Count);
            Assert.Equal(new[] { "b@y.com" }, Recipients(branches[0]));
            Assert.Equal(new[] { "a@x.com", "c@x.com" }, Recipients(branches[1]));
            Assert.All(branches, b => Assert.False(b.IsDeleted));
            Assert.All(branches, b => Assert.Contains("X-MS-Exchange-Organization-AVStamp-Mailbox", SettingsFixture.Content(b.MailItem)));
            // One submit scan with an empty policy and whitelist=0, then one routed scan per
            // branch in branch order, each with its domain and the default policy joined by a tab.
            Assert.Equal("hook=0 policy= whitelist=0 verdict=clean\n"
                + "hook=1 policy=y.com\tdefault whitelist=0 verdict=clean\n"
                + "hook=1 policy=x.com\tdefault whitelist=0 verdict=clean\n", ScanLog());

            // The EICAR string is already caught at submit, so the message is deleted before any
            // routing.
            Assert.True(m_Agent.RaiseSubmittedMessage(SettingsFixture.NewMailItem(SmtpReceiveTests.EICAR, "a@x.com")).IsDeleted);
        }

        [Fact]
        public void OneGroupForAllRecipientsIsNotForkedAndNoResultIsNotScannedAgain()
        {
            // Both recipients share x.com, so routing finds a single group.
            MailItem mailItem = SettingsFixture.NewMailItem("hello", "a@x.com", "c@x.com");
            m_Agent.RaiseSubmittedMessage(mailItem);
            // Drops the submit scan line so that the next check sees only the routing scan.
            ScanLog();

            IList<RoutedMessageEventSource> branches = m_Agent.RaiseRoutedMessage(mailItem);
            Assert.Equal(new[] { "a@x.com", "c@x.com" }, Recipients(Assert.Single(branches)));
            Assert.Equal("hook=1 policy=x.com\tdefault whitelist=0 verdict=clean\n", ScanLog());

            // A second routing of the same item still yields one branch but raises no scan, so the
            // log read is empty.
            Assert.Single(m_Agent.RaiseRoutedMessage(mailItem));
            Assert.Equal("", ScanLog());
        }

        [Fact]
        public void WhiteListResultIsSplitAndFlagsEachBranchForTheEngine()
        {
            MailItem mailItem = SettingsFixture.NewMailItem("hello", "a@x.com", "b@y.com");
            // Stores a policy matching result naming x.com and y.com, both approved, with true as
            // the second argument. No submit is raised, yet each branch is still scanned and
            // logged with whitelist=1.
            new hookE12MailItem(mailItem).SetPolicyMatchingResult("0\tx.com\tapproved;1\ty.com\tapproved", true);

            IList<RoutedMessageEventSource> branches = m_Agent.RaiseRoutedMessage(mailItem);

            // The split order is y.com then x.com, as in the default case.
            Assert.Equal(new[] { "b@y.com" }, Recipients(branches[0]));
            Assert.Equal(new[] { "a@x.com" }, Recipients(branches[1]));
            Assert.Equal("hook=1 policy=y.com\tapproved whitelist=1 verdict=clean\n"
                + "hook=1 policy=x.com\tapproved whitelist=1 verdict=clean\n", ScanLog());
        }
    }
}
