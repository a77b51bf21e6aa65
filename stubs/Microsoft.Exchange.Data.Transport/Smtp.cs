// Stand-in for Exchange's Microsoft.Exchange.Data.Transport.Smtp: the SMTP receive agent, its
// factory and event, and the source that records a rejection or a disconnect for the host.
using System.Net;

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public class SmtpSession
    {
        public IPAddress LastExternalIPAddress { get; set; }
        public IPEndPoint RemoteEndPoint { get; set; }
    }

    public class ReceiveCommandEventSource
    {
        public bool IsDisconnected { get; private set; }
        public SmtpResponse? Rejection { get; private set; }

        public void Disconnect()
        {
            IsDisconnected = true;
        }

        public void RejectCommand(SmtpResponse response)
        {
            Rejection = response;
        }
    }

    public class ReceiveMessageEventSource : ReceiveCommandEventSource
    {
    }

    public class EndOfDataEventArgs
    {
        public EndOfDataEventArgs(SmtpSession smtpSession, MailItem mailItem)
        {
            SmtpSession = smtpSession;
            MailItem = mailItem;
        }

        public SmtpSession SmtpSession { get; private set; }
        public MailItem MailItem { get; private set; }
    }

    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public class SmtpReceiveAgent : Agent
    {
        public event EndOfDataEventHandler OnEndOfData;

        // Host's side: raises OnEndOfData and waits until the agent is done with the message.
        public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            RaiseAndWait(delegate
            {
                if (OnEndOfData != null)
                {
                    OnEndOfData(source, e);
                }
            });
        }
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}
