/*
 * Runs the SMTP receive agent at end of data, and also replays the scan engine's side directly
 * through hookE12InteropContext, to check what reaches the message and the session. Receive
 * reports the outcome on a ReceiveMessageEventSource: Rejection holds any SMTP response, and
 * IsDisconnected shows whether the session is dropped. Context wires together a mail item, the
 * receive action on that source and an optional scan session. Content writes and status calls come
 * first, and AsyncCompletion comes last and applies them. The dump test turns SmtpDumpLevel on and
 * restores the defaults in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using AlmeZo.SMEX.hookE12TransportAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using Xunit;

namespace AlmeZo.SMEX.Tests
{
    // The factories are not closed here: Close() disposes the settings, which the fixture does
    // once all the tests are done.
    [Collection("Settings")]
    public class SmtpReceiveTests
    {
        /// <summary>
        /// The standard antivirus test string, which the scan must report as a virus.
        /// </summary>
        public const string EICAR = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        public SmtpReceiveTests()
        {
            SettingsFixture.Reset();
        }

        private static ReceiveMessageEventSource Receive(SmtpReceiveAgent agent, MailItem mailItem)
        {
            // The session gets a loopback remote end point on port 25.
            SmtpSession session = new SmtpSession();
            session.RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, 25);
            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            // The outcome lands on source: a rejection, a disconnect, or neither when the message
            // is accepted.
            agent.RaiseEndOfData(source, new EndOfDataEventArgs(session, mailItem));
            return source;
        }

        // The test plays the scan engine on the agent's callback.
        private static hookE12InteropContext Context(MailItem mailItem, ReceiveMessageEventSource source, hookIScanSession session)
        {
            // Passes null as the first argument, wraps the mail item with a new SmtpSession, and
            // sends actions to the given source.
            return new hookE12InteropContext(null, new hookE12MailItem(mailItem, new SmtpSession()),
                new hookE12MailActionSmtpReceiveAgent(source), session);
        }

        private static void WriteContent(hookE12InteropContext context, string sMime)
        {
            byte[] content = Encoding.ASCII.GetBytes(sMime);
            // The content is copied into unmanaged memory, and the block is freed as soon as
            // WriteContent returns.
            IntPtr block = Marshal.AllocHGlobal(content.Length);
            Marshal.Copy(content, 0, block, content.Length);
            uint written;
            // Writes the whole buffer, with 0 as the first argument and null as the last; written
            // receives the byte count.
            context.WriteContent(0, (uint)content.Length, out written, block, null);
            Marshal.FreeHGlobal(block);
        }

        [Fact]
        public void CleanMessageIsAcceptedWithHeadersAndEicarIsRejected()
        {
            SmtpReceiveAgent agent = new hookE12SmtpReceiveAgentFactory().CreateAgent(new SmtpServer());

            MailItem clean = SettingsFixture.NewMailItem("hello", "bob@example.com");
            ReceiveMessageEventSource source = Receive(agent, clean);
            Assert.False(source.Rejection.HasValue);
            Assert.False(source.IsDisconnected);
            string content = SettingsFixture.Content(clean);
            // An accepted message gets the AVStamp built from the default settings and an SCL
            // header of 0.
            Assert.Contains("X-MS-Exchange-Organization-AVStamp-Mailbox: ScanMail;1;0;", content);
            Assert.Contains("X-MS-Exchange-Organization-SCL: 0", content);

            source = Receive(agent, SettingsFixture.NewMailItem(EICAR, "bob@example.com"));
            // EICAR is rejected with status 550 and enhanced code 5.7.1.
            Assert.Equal("550", source.Rejection.Value.StatusCode);
            Assert.Equal("5.7.1", source.Rejection.Value.EnhancedStatusCode);
        }

        [Fact]
        public void ContentWrittenByTheEngineReplacesTheMessage()
        {
            MailItem mailItem = SettingsFixture.NewMailItem("old body", "bob@example.com");
            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            hookE12InteropContext context = Context(mailItem, source, null);

            // The new MIME replaces the old message entirely rather than being merged with it.
            WriteContent(context, "From: alice@example.org\r\nSubject: cleaned\r\n\r\nnew body\r\n");
            context.SetCommandStatus(0);
            // AsyncCompletion applies the written content and the status, then stamps the message.
            context.AsyncCompletion();

            string content = SettingsFixture.Content(mailItem);
            Assert.Contains("Subject: cleaned", content);
            Assert.Contains("new body", content);
            Assert.DoesNotContain("old body", content);
            Assert.Contains("X-MS-Exchange-Organization-AVStamp-Mailbox", content);
            Assert.False(source.Rejection.HasValue);
        }

        [Fact]
        public void AbortDeliveryStatusDeletesTheMessage()
        {
            MailItem mailItem = SettingsFixture.NewMailItem("hello", "bob@example.com");
            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            hookE12InteropContext context = Context(mailItem, source, null);

            context.SetCommandStatus(0);
            context.PutDWORD(4116 /* IMMPID_MP_MESSAGE_STATUS */, 2 /* MP_STATUS_ABORT_DELIVERY */);
            // An abort-delivery status disconnects the session, and the message is left unstamped.
            context.AsyncCompletion();

            Assert.True(source.IsDisconnected);
            Assert.DoesNotContain("AVStamp", SettingsFixture.Content(mailItem));
        }

        [Fact]
        public void DropSessionRejectsWithTheEngineResponseOrDropsTheConnection()
        {
            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            hookE12InteropContext context = Context(SettingsFixture.NewMailItem("hello", "bob@example.com"), source, null);
            context.SetSmtpStatusCode(554);
            // The lengths 6 and 17 match the two strings, and the rejection text joins the status
            // code, the native response and the response.
            context.SetNativeResponse("5.7.0 ", 6);
            context.SetResponse("blocked by policy", 17);
            context.AsyncCompletion();
            Assert.Equal("554 5.7.0 blocked by policy", source.Rejection.Value.ToString());
            Assert.False(source.IsDisconnected);

            source = new ReceiveMessageEventSource();
            context = Context(SettingsFixture.NewMailItem("hello", "bob@example.com"), source, null);
            // The drop-connection code gives a fixed 550 5.7.1 rejection and also drops the
            // session.
            context.SetSmtpStatusCode(10000 /* MP_E_DROP_CONNECTION */);
            context.AsyncCompletion();
            Assert.Equal("550 5.7.1", source.Rejection.Value.ToString());
            Assert.True(source.IsDisconnected);
        }

        [Fact]
        public void DumpLevelWritesTheMessageBeforeAfterAndAtCommit()
        {
            // Dump level 1 turns on DumpMailBetweenTransportScan, as SettingsTests checks.
            SettingsFixture.SetValue("SmtpDumpLevel", 1, RegistryValueKind.DWord);
            SettingsFixture.Refresh(false);
            try
            {
                Receive(new hookE12SmtpReceiveAgentFactory().CreateAgent(new SmtpServer()),
                    SettingsFixture.NewMailItem("dumped body", "bob@example.com"));
                // Assert.Single expects exactly one before dump and one commit dump in HomeDir,
                // and the commit dump already holds the stamp.
                Assert.Contains("dumped body", File.ReadAllText(Assert.Single(Directory.GetFiles(SettingsFixture.HomeDir, "*-before.log"))));
                Assert.Contains("AVStamp", File.ReadAllText(Assert.Single(Directory.GetFiles(SettingsFixture.HomeDir, "*-commit.log"))));

                // This context has a hookScanSession, and the after dump holds the content the
                // engine wrote.
                hookE12InteropContext context = Context(SettingsFixture.NewMailItem("hello", "bob@example.com"),
                    new ReceiveMessageEventSource(), new hookScanSession());
                WriteContent(context, "Subject: rewritten\r\n\r\nrewritten body\r\n");
                context.SetCommandStatus(0);
                context.AsyncCompletion();
                Assert.Contains("rewritten body", File.ReadAllText(Assert.Single(Directory.GetFiles(SettingsFixture.HomeDir, "*-after.log"))));
            }
            finally
            {
                // Restores dump level 0 even if an assertion fails, so later tests in the
                // collection write no dumps.
                SettingsFixture.Reset();
            }
        }
    }
}
