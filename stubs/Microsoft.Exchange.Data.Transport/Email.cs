// Stand-in for Exchange's Microsoft.Exchange.Data.Transport.Email: the message of a MailItem.
using System;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        private readonly MailItem m_MailItem;

        internal EmailMessage(MailItem mailItem)
        {
            m_MailItem = mailItem;
        }

        public DateTime Date
        {
            get { return m_MailItem.Content.Date.UtcDateTime; }
        }

        public string MessageId
        {
            get { return m_MailItem.Content.MessageId == null ? "" : "<" + m_MailItem.Content.MessageId + ">"; }
        }

        /// <summary>
        /// This property is read-only in this stub, unlike Exchange's EmailMessage, whose Subject
        /// can also be set.
        /// </summary>
        public string Subject
        {
            get { return m_MailItem.Content.Subject ?? ""; }
        }

        // Reports (delivery and read notifications) are what the transport itself generates.
        public bool IsSystemMessage
        {
            get { return m_MailItem.Content.Body is MimeKit.MultipartReport; }
        }

        public MimeDocument MimeDocument
        {
            get { return new MimeDocument(m_MailItem.Content); }
        }
    }
}
