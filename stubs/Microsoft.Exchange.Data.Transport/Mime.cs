// Stand-in for Exchange's Microsoft.Exchange.Data.Mime (Microsoft.Exchange.Data.Common.dll):
// the message's header list, handed to MimeKit.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeDocument
    {
        private readonly MimeKit.MimeMessage m_Message;

        internal MimeDocument(MimeKit.MimeMessage message)
        {
            m_Message = message;
        }

        public MimePart RootPart
        {
            get { return new MimePart(m_Message.Headers); }
        }
    }

    public class MimePart
    {
        internal MimePart(MimeKit.HeaderList headers)
        {
            Headers = new HeaderList(headers);
        }

        public HeaderList Headers { get; private set; }
    }

    public class HeaderList
    {
        private readonly MimeKit.HeaderList m_Headers;

        internal HeaderList(MimeKit.HeaderList headers)
        {
            m_Headers = headers;
        }

        public Header[] FindAll(string name)
        {
            List<Header> found = new List<Header>();
            foreach (MimeKit.Header header in m_Headers)
            {
                if (string.Equals(header.Field, name, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(new Header(header));
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Returns nothing in this stub, while Exchange's ReplaceChild returns the replaced node.
        /// </summary>
        public void ReplaceChild(Header newChild, Header oldChild)
        {
            m_Headers[m_Headers.IndexOf(oldChild.Inner)] = newChild.Inner;
        }

        public void AppendChild(Header newChild)
        {
            m_Headers.Add(newChild.Inner);
        }
    }

    public class Header
    {
        internal Header(MimeKit.Header inner)
        {
            Inner = inner;
        }

        internal MimeKit.Header Inner { get; private set; }

        public static Header Create(string name)
        {
            return new Header(new MimeKit.Header(name, ""));
        }

        public string Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value; }
        }
    }
}
