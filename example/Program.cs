// Example host: plays Exchange's transport service for one message file (.eml). It receives
// the message over SMTP (OnEndOfData), then submits and routes it (OnSubmittedMessage,
// OnRoutedMessage for each branch), and prints what the agents did.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using AlmeZo.SMEX.hookE12TransportAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

static class Program
{
    static int Main(string[] args)
    {
        // Exit code 2 marks a usage error. Every other path that returns, including a rejection,
        // gives 0.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: hookE12ExampleHost <message.eml>");
            return 2;
        }

        // MimeKit parses the message once here, to read the addresses and later to tell which
        // headers the agents added.
        MimeKit.MimeMessage original = MimeKit.MimeMessage.Load(args[0]);
        MailItem mailItem;
        // The MailItem reads the file again and parses its own copy. Its envelope sender is the
        // first From mailbox, or an empty address when there is none.
        using (FileStream file = File.OpenRead(args[0]))
        {
            mailItem = new MailItem(file, new RoutingAddress(FirstAddress(original.From)));
        }
        // P2 types 1, 2 and 3 are the values GetEnvelopeRecipientByType sorts into To, Cc and Bcc,
        // as the tests show.
        AddRecipients(mailItem, original.To, 1);
        AddRecipients(mailItem, original.Cc, 2);
        AddRecipients(mailItem, original.Bcc, 3);
        SmtpSession session = new SmtpSession();
        session.RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, 25);

        // Each factory constructor starts the scan settings and opens its own proxy. Both
        // factories are closed in finally, even when an agent throws.
        hookE12SmtpReceiveAgentFactory smtpFactory = new hookE12SmtpReceiveAgentFactory();
        hookE12RoutingAgentFactory routingFactory = new hookE12RoutingAgentFactory();
        try
        {
            ReceiveMessageEventSource receive = new ReceiveMessageEventSource();
            // This returns only after the handler has returned and, if the handler took the async
            // context, after Complete was called.
            smtpFactory.CreateAgent(new SmtpServer()).RaiseEndOfData(receive, new EndOfDataEventArgs(session, mailItem));
            // The rejection is checked first, so a message that is both rejected and disconnected
            // reports only the rejection.
            if (receive.Rejection.HasValue)
            {
                Console.WriteLine("rejected: " + receive.Rejection.Value);
                return 0;
            }
            if (receive.IsDisconnected)
            {
                Console.WriteLine("disconnected");
                return 0;
            }
            Console.WriteLine("accepted");
            PrintWrittenHeaders(original, mailItem);

            RoutingAgent routing = routingFactory.CreateAgent(new SmtpServer());
            // Submit runs once for the whole message, and routing follows only if submit did not
            // delete it.
            if (routing.RaiseSubmittedMessage(mailItem).IsDeleted)
            {
                Console.WriteLine("deleted on submit");
                return 0;
            }
            // There is one entry for the message and one for each fork. A fork made while a branch
            // is handled is raised after that branch.
            foreach (RoutedMessageEventSource branch in routing.RaiseRoutedMessage(mailItem))
            {
                List<string> recipients = new List<string>();
                // Recipients are read after the handler ran, so a forked branch lists only the
                // recipients it kept.
                foreach (EnvelopeRecipient recipient in branch.MailItem.Recipients)
                {
                    recipients.Add(recipient.Address.ToString());
                }
                Console.WriteLine("branch " + string.Join(", ", recipients) + ": " + (branch.IsDeleted ? "deleted" : "delivered"));
                if (!branch.IsDeleted)
                {
                    PrintWrittenHeaders(original, branch.MailItem);
                }
            }
            return 0;
        }
        finally
        {
            smtpFactory.Close();
            routingFactory.Close();
        }
    }

    static string FirstAddress(MimeKit.InternetAddressList list)
    {
        // Group addresses are skipped, and the first mailbox is returned at once.
        foreach (MimeKit.MailboxAddress mailbox in list.Mailboxes)
        {
            return mailbox.Address;
        }
        return "";
    }

    static void AddRecipients(MailItem mailItem, MimeKit.InternetAddressList list, int iP2Type)
    {
        foreach (MimeKit.MailboxAddress mailbox in list.Mailboxes)
        {
            mailItem.Recipients.Add(new RoutingAddress(mailbox.Address))
                .Properties["Microsoft.Exchange.Transport.RecipientP2Type"] = iP2Type;
        }
    }

    // Prints the headers that the message did not have as it came in.
    static void PrintWrittenHeaders(MimeKit.MimeMessage original, MailItem mailItem)
    {
        // Field and value are compared together. A changed header prints with its new value, but
        // an added header identical to an original one does not print.
        HashSet<string> before = new HashSet<string>();
        foreach (MimeKit.Header header in original.Headers)
        {
            before.Add(header.Field + ": " + header.Value);
        }
        // This reads the item's current content, including anything written back through a write
        // stream.
        using (Stream mime = mailItem.GetMimeReadStream())
        {
            foreach (MimeKit.Header header in MimeKit.MimeMessage.Load(mime).Headers)
            {
                if (!before.Contains(header.Field + ": " + header.Value))
                {
                    Console.WriteLine("  " + header.Field + ": " + header.Value);
                }
            }
        }
    }
}
