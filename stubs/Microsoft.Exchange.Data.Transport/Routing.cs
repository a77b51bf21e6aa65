// Stand-in for Exchange's Microsoft.Exchange.Data.Transport.Routing: the routing agent, its
// factory and events, and the queued message source that records a deletion or a fork.
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class QueuedMessageEventSource
    {
        private readonly List<MailItem> m_Forks = new List<MailItem>();

        internal QueuedMessageEventSource(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        // Host's side: the branch this source stands for, whether it was deleted, its forks.
        public MailItem MailItem { get; private set; }
        public bool IsDeleted { get; private set; }

        internal IList<MailItem> Forks
        {
            get { return m_Forks; }
        }

        /// <summary>
        /// This only records the deletion for the host and leaves the item and its recipients as
        /// they are, whereas Exchange's Delete drops the message from transport.
        /// </summary>
        public void Delete()
        {
            IsDeleted = true;
        }

        // This branch keeps the listed recipients; a copy with the others is routed after it.
        public void Fork(IList<EnvelopeRecipient> recipients)
        {
            MailItem fork = MailItem.CloneWithoutRecipients();
            foreach (EnvelopeRecipient recipient in new List<EnvelopeRecipient>(MailItem.Recipients))
            {
                if (!recipients.Contains(recipient))
                {
                    MailItem.Recipients.Remove(recipient);
                    fork.Recipients.Add(recipient);
                }
            }
            m_Forks.Add(fork);
        }
    }

    public class SubmittedMessageEventSource : QueuedMessageEventSource
    {
        internal SubmittedMessageEventSource(MailItem mailItem) : base(mailItem)
        {
        }
    }

    public class RoutedMessageEventSource : QueuedMessageEventSource
    {
        internal RoutedMessageEventSource(MailItem mailItem) : base(mailItem)
        {
        }
    }

    public class QueuedMessageEventArgs
    {
        internal QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

    public delegate void RoutedMessageEventHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e);

    public class RoutingAgent : Agent
    {
        public event SubmittedMessageEventHandler OnSubmittedMessage;
        public event RoutedMessageEventHandler OnRoutedMessage;

        // Host's side: raises OnSubmittedMessage and waits until the agent is done.
        public SubmittedMessageEventSource RaiseSubmittedMessage(MailItem mailItem)
        {
            SubmittedMessageEventSource source = new SubmittedMessageEventSource(mailItem);
            RaiseAndWait(delegate
            {
                if (OnSubmittedMessage != null)
                {
                    OnSubmittedMessage(source, new QueuedMessageEventArgs(mailItem));
                }
            });
            return source;
        }

        // Host's side: raises OnRoutedMessage for the message, then for each fork in turn.
        public IList<RoutedMessageEventSource> RaiseRoutedMessage(MailItem mailItem)
        {
            List<RoutedMessageEventSource> branches = new List<RoutedMessageEventSource>();
            Queue<MailItem> pending = new Queue<MailItem>();
            pending.Enqueue(mailItem);
            while (pending.Count > 0)
            {
                RoutedMessageEventSource source = new RoutedMessageEventSource(pending.Dequeue());
                RaiseAndWait(delegate
                {
                    if (OnRoutedMessage != null)
                    {
                        OnRoutedMessage(source, new QueuedMessageEventArgs(source.MailItem));
                    }
                });
                branches.Add(source);
                foreach (MailItem fork in source.Forks)
                {
                    pending.Enqueue(fork);
                }
            }
            return branches;
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}
