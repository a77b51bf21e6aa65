/*
 * These xUnit tests cover how hookE12MailItem presents a MailItem to the engine. They check the
 * recipient and domain strings and the envelope recipients sorted by P2 type. They also check the
 * group and non-group recipient lists, the SCL header, and the splitting of a policy matching
 * result one group at a time. Each test builds its message with SettingsFixture.NewMailItem and
 * sets recipient properties by index, so the indexes follow the order of the addresses passed in.
 * Sharing the Settings collection keeps these tests from running in parallel with the others in
 * that collection.
 */
using System.Collections.Generic;
using AlmeZo.SMEX.hookE12TransportAgent;
using Microsoft.Exchange.Data.Transport;
using Xunit;

namespace AlmeZo.SMEX.Tests
{
    [Collection("Settings")]
    public class MailItemTests
    {
        private const string P2_TYPE = "Microsoft.Exchange.Transport.RecipientP2Type";
        private const string RECIPIENT_TYPE = "Microsoft.Exchange.Transport.DirectoryData.RecipientType";

        private static MailItem WithRecipientTypes()
        {
            MailItem mailItem = SettingsFixture.NewMailItem("hi", "user@x.com", "group@x.com", "ext@y.com", "none@z.com");
            mailItem.Recipients[0].Properties[RECIPIENT_TYPE] = "UserMailbox";
            mailItem.Recipients[1].Properties[RECIPIENT_TYPE] = "MailUniversalDistributionGroup";
            mailItem.Recipients[2].Properties[RECIPIENT_TYPE] = "Smtp";
            return mailItem;
        }

        [Fact]
        public void RecipientsAndDomainsAreListedForTheEngine()
        {
            hookE12MailItem item = new hookE12MailItem(SettingsFixture.NewMailItem("hi", "bob@example.com", "carol@example.net", "dave@example.com"));

            // Addresses are expected in envelope order, joined by semicolons with no trailing one.
            Assert.Equal("bob@example.com;carol@example.net;dave@example.com", item.GetRecipients());
            // example.com is shared by bob and dave but is expected only once, in first-seen
            // order.
            Assert.Equal("00000011example.com00000011example.net", item.GetRecipientDomainListStr());
        }

        [Fact]
        public void EnvelopeRecipientsAreSortedByP2TypeAndUntypedOnesGoToTo()
        {
            MailItem mailItem = SettingsFixture.NewMailItem("hi", "to@x.com", "cc@x.com", "bcc@x.com", "untyped@x.com");
            mailItem.Recipients[0].Properties[P2_TYPE] = 1;
            mailItem.Recipients[1].Properties[P2_TYPE] = 2;
            mailItem.Recipients[2].Properties[P2_TYPE] = 3;
            string sTo, sCc, sBcc;

            // The untyped recipient is expected in To after the typed one. Unlike GetRecipients,
            // every list here ends with a semicolon.
            new hookE12MailItem(mailItem).GetEnvelopeRecipientByType(out sTo, out sCc, out sBcc);

            Assert.Equal("to@x.com;untyped@x.com;", sTo);
            Assert.Equal("cc@x.com;", sCc);
            Assert.Equal("bcc@x.com;", sBcc);
        }

        [Fact]
        public void GroupsAreKeptApartFromNonGroupRecipients()
        {
            hookE12MailItem item = new hookE12MailItem(WithRecipientTypes());

            // The last field is the envelope index (0, 2, 3), skipping the group at index 1. The
            // middle field is 1 for the mailbox and 2 for both the Smtp and the untyped recipient.
            Assert.Equal("user@x.com,1,0;ext@y.com,2,2;none@z.com,2,3", item.GetNonGroupRecipients());
            Assert.True(item.HasGroupRecipients());
        }

        [Fact]
        public void GroupListsOfAFreshItemAreGathered()
        {
            // Fresh items are expected to give both lists without any prior call: index 1 is the
            // only group, and 0, 2 and 3 are the rest.
            Assert.Equal(new List<int> { 1 }, new hookE12MailItem(WithRecipientTypes()).GetGroupRecipientList());
            Assert.Equal(new List<int> { 0, 2, 3 }, new hookE12MailItem(WithRecipientTypes()).GetNoGroupRecipientList());

            // gathered once, as the engine's properties are set, then asked for again
            MailItem twoGroups = WithRecipientTypes();
            // Typing recipient 3 as a dynamic group moves index 3 from the non-group list into the
            // group list.
            twoGroups.Recipients[3].Properties[RECIPIENT_TYPE] = "DynamicDistributionGroup";
            hookE12MailItem item = new hookE12MailItem(twoGroups);
            item.GetNonGroupRecipients();
            Assert.Equal(new List<int> { 1, 3 }, item.GetGroupRecipientList());
            Assert.Equal(new List<int> { 0, 2 }, item.GetNoGroupRecipientList());

            // With no group recipient, asking for the group list is expected to leave the
            // non-group list whole at 0 and 1.
            hookE12MailItem noGroup = new hookE12MailItem(SettingsFixture.NewMailItem("hi", "a@x.com", "b@y.com"));
            noGroup.GetNonGroupRecipients();
            noGroup.GetGroupRecipientList();
            Assert.Equal(new List<int> { 0, 1 }, noGroup.GetNoGroupRecipientList());
        }

        [Fact]
        public void SclIsReadFromAndWrittenToItsHeader()
        {
            MailItem mailItem = SettingsFixture.NewMailItem("hi", "bob@example.com");
            hookE12MailItem item = new hookE12MailItem(mailItem);
            int iSCL;

            // Without an SCL header, the item is expected to report false and -1.
            Assert.False(item.GetSCL(out iSCL));
            Assert.Equal(-1, iSCL);

            // A second SetSCL is expected to replace the value, so the content holds only 7.
            Assert.True(item.SetSCL(5));
            Assert.True(item.SetSCL(7));
            Assert.True(item.GetSCL(out iSCL));
            Assert.Equal(7, iSCL);
            string content = SettingsFixture.Content(mailItem);
            Assert.Contains("X-MS-Exchange-Organization-SCL: 7", content);
            Assert.DoesNotContain("X-MS-Exchange-Organization-SCL: 5", content);
        }

        [Fact]
        public void PolicyMatchingResultIsSplitOneGroupAtATime()
        {
            MailItem mailItem = SettingsFixture.NewMailItem("hi", "a@x.com", "b@y.com", "c@x.com");
            hookE12MailItem item = new hookE12MailItem(mailItem);
            bool bEmpty;
            string sPolicy;

            // Entries are split on semicolons and fields on tabs, and the first field lists
            // recipient indexes. With false, the result is expected under the property checked
            // with false, and the one checked with true stays absent.
            item.SetPolicyMatchingResult("0,2\tx.com\tdefault;1\tbad;1\ty.com\tdefault", false);

            Assert.Equal("a@x.com,c@x.com\tx.com\tdefault;b@y.com\ty.com\tdefault", mailItem.Properties["SMEX.Transport.PolicyMatching.Result"]);
            Assert.False(item.CheckPolicyMatchProperty(true, out bEmpty));
            Assert.True(item.CheckPolicyMatchProperty(false, out bEmpty));
            Assert.False(bEmpty);
            Assert.True(item.IsNeedForMailSplitting(false));

            item.GetOnePolicyGroupResult(false);
            Assert.True(item.GetPolicyGroup(out sPolicy));
            Assert.Equal("y.com\tdefault", sPolicy);
            Assert.Equal(new[] { "b@y.com" }, item.m_PolicyRcpAddressDict.Keys);
            Assert.Equal("a@x.com,c@x.com\tx.com\tdefault", mailItem.Properties["SMEX.Transport.PolicyMatching.Result"]);
            Assert.True(item.IsNeedForMailSplitting(false));

            // Taking the second group is expected to leave the property present but empty, the
            // state in which the routing handler skips scanning.
            item.GetOnePolicyGroupResult(false);
            Assert.True(item.CheckPolicyMatchProperty(false, out bEmpty));
            Assert.True(bEmpty);
        }
    }
}
