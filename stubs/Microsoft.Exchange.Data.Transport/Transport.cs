// Stand-in for Exchange's transport API (Microsoft.Exchange.Data.Transport): only the members
// that the agent calls, plus the host's side that lets a program play the transport service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public sealed class AgentAsyncContext
    {
        private readonly ManualResetEvent m_evtCompleted = new ManualResetEvent(false);

        public void Complete()
        {
            m_evtCompleted.Set();
        }

        internal void WaitForCompletion()
        {
            m_evtCompleted.WaitOne();
        }
    }

    public abstract class Agent
    {
        private AgentAsyncContext m_AsyncContext;

        protected AgentAsyncContext GetAgentAsyncContext()
        {
            m_AsyncContext = new AgentAsyncContext();
            return m_AsyncContext;
        }

        // Host's side: raises an event and returns once the handler has returned and,
        // where the agent took the async context, Complete() has been called.
        protected void RaiseAndWait(Action raise)
        {
            m_AsyncContext = null;
            raise();
            if (m_AsyncContext != null)
            {
                m_AsyncContext.WaitForCompletion();
            }
        }
    }

    public class SmtpServer
    {
    }

    public struct RoutingAddress
    {
        private readonly string m_sAddress;

        public RoutingAddress(string address)
        {
            m_sAddress = address;
        }

        public string DomainPart
        {
            get { return m_sAddress.Substring(m_sAddress.IndexOf('@') + 1); }
        }

        public override string ToString()
        {
            return m_sAddress;
        }
    }

    public struct SmtpResponse
    {
        public SmtpResponse(string statusCode, string enhancedStatusCode, params string[] statusText)
        {
            StatusCode = statusCode;
            EnhancedStatusCode = enhancedStatusCode;
            StatusText = statusText;
        }

        public string StatusCode { get; private set; }
        public string EnhancedStatusCode { get; private set; }
        public string[] StatusText { get; private set; }

        public override string ToString()
        {
            return (StatusCode + " " + EnhancedStatusCode + " " + string.Join(" ", StatusText)).Trim();
        }
    }

    public class EnvelopeRecipient
    {
        internal EnvelopeRecipient(RoutingAddress address)
        {
            Address = address;
            Properties = new Dictionary<string, object>();
        }

        public RoutingAddress Address { get; private set; }
        public IDictionary<string, object> Properties { get; private set; }
    }

    public class EnvelopeRecipientCollection : IEnumerable<EnvelopeRecipient>
    {
        private readonly List<EnvelopeRecipient> m_Recipients = new List<EnvelopeRecipient>();

        public int Count
        {
            get { return m_Recipients.Count; }
        }

        public EnvelopeRecipient this[int index]
        {
            get { return m_Recipients[index]; }
        }

        public EnvelopeRecipient Add(RoutingAddress address)
        {
            EnvelopeRecipient recipient = new EnvelopeRecipient(address);
            m_Recipients.Add(recipient);
            return recipient;
        }

        internal void Add(EnvelopeRecipient recipient)
        {
            m_Recipients.Add(recipient);
        }

        /// <summary>
        /// This is internal in this stub, so agents cannot call it, while Exchange's collection
        /// lets agents remove recipients.
        /// </summary>
        internal void Remove(EnvelopeRecipient recipient)
        {
            m_Recipients.Remove(recipient);
        }

        public IEnumerator<EnvelopeRecipient> GetEnumerator()
        {
            return m_Recipients.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // A message in transport: its MIME content (parsed by MimeKit) and its envelope.
    public class MailItem
    {
        private MimeKit.MimeMessage m_Content;

        public MailItem(Stream mime, RoutingAddress fromAddress)
        {
            m_Content = MimeKit.MimeMessage.Load(mime);
            FromAddress = fromAddress;
            Recipients = new EnvelopeRecipientCollection();
            Properties = new Dictionary<string, object>();
            DateTimeReceived = DateTime.UtcNow;
            Message = new EmailMessage(this);
        }

        public RoutingAddress FromAddress { get; private set; }
        public EnvelopeRecipientCollection Recipients { get; private set; }
        public IDictionary<string, object> Properties { get; private set; }
        public DateTime DateTimeReceived { get; private set; }
        public EmailMessage Message { get; private set; }

        internal MimeKit.MimeMessage Content
        {
            get { return m_Content; }
        }

        public long MimeStreamLength
        {
            get { return GetMimeReadStream().Length; }
        }

        public Stream GetMimeReadStream()
        {
            MemoryStream stream = new MemoryStream();
            m_Content.WriteTo(stream);
            stream.Position = 0;
            return stream;
        }

        // The content written replaces the message's content when the stream is closed.
        public Stream GetMimeWriteStream()
        {
            return new MimeWriteStream(this);
        }

        // A copy of the content and the transport properties, with no recipients.
        internal MailItem CloneWithoutRecipients()
        {
            MailItem clone = new MailItem(GetMimeReadStream(), FromAddress);
            clone.DateTimeReceived = DateTimeReceived;
            foreach (KeyValuePair<string, object> property in Properties)
            {
                clone.Properties.Add(property.Key, property.Value);
            }
            return clone;
        }

        private sealed class MimeWriteStream : MemoryStream
        {
            private MailItem m_Owner;

            public MimeWriteStream(MailItem owner)
            {
                m_Owner = owner;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && m_Owner != null)
                {
                    Position = 0;
                    m_Owner.m_Content = MimeKit.MimeMessage.Load(this);
                    m_Owner = null;
                }
                base.Dispose(disposing);
            }
        }
    }
}
