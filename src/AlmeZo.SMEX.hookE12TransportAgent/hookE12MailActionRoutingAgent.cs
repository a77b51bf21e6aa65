/*
 * Adapts a routing-stage queued-message event source to the hookE12IMailAction interface, so that
 * both mail actions end in deleting the queued message.
 */
using Microsoft.Exchange.Data.Transport.Routing;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
	/// <summary>
	/// Summary description for hookE12MailActionRoutingAgent.
	/// </summary>
	public class hookE12MailActionRoutingAgent : hookE12IMailAction
	{
        private QueuedMessageEventSource m_eventSource;
		public hookE12MailActionRoutingAgent( QueuedMessageEventSource source )
		{
			m_eventSource = source;	
		}

        #region hookE12IMailAction Members

        public void Delete()
        {
            if (null != m_eventSource)
            {
                m_eventSource.Delete();
            }
        }

        /// <summary>
        /// The SMTP code, the enhanced code and the message are not used here, so disconnecting
        /// does the same deletion as Delete.
        /// </summary>
        public void Disconnect(uint uiSmtpErrorCode, string strSmtpEnhancedErrorCode, string strSmtpErrorMessage)
        {
            Delete();
        }

        #endregion
    }
}
