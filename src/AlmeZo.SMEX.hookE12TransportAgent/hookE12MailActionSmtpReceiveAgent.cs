/*
 * Adapts an SMTP receive command event source to the hookE12IMailAction interface. A delete drops
 * the SMTP connection, and a disconnect rejects the current command with the given SMTP response.
 * Both actions write a debug log entry first and do nothing when no event source was supplied.
 */
using System;
using AlmeZo.SMEX.Utilities;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// Summary description for hookE12MailActionSmtpReceiveAgent.
    /// </summary>
    public class hookE12MailActionSmtpReceiveAgent : hookE12IMailAction
    {
        private ReceiveCommandEventSource m_eventSource;
        public hookE12MailActionSmtpReceiveAgent( ReceiveCommandEventSource source)
        {
            m_eventSource = source;
        }

        #region hookE12IMailAction Members

        public void Delete()
        {
            if (null != m_eventSource)
            {
                utilDebug.LogMsg("hookE12MailActionSmtpReceiveAgent::Delete()", "hookE12InteropContext::AsyncCompletion()"); 
                // Delete does not reject the command with a response; it ends the whole
                // connection.
                m_eventSource.Disconnect();
            }
        }

        public void Disconnect(uint uiSmtpErrorCode, string strSmtpEnhancedErrorCode, string strSmtpErrorMessage)
        {
            if (null != m_eventSource)
            {
                utilDebug.LogFuncCallIn("hookE12MailActionSmtpReceiveAgent::Disconnect()", "hookE12InteropContext::AsyncCompletion()");
                // The numeric code becomes its decimal text, so 550 gives "550". The enhanced code
                // and the message are trimmed, so a null value for either throws here.
                m_eventSource.RejectCommand(new SmtpResponse(uiSmtpErrorCode.ToString(), strSmtpEnhancedErrorCode.Trim(), strSmtpErrorMessage.Trim())); 
            }
        }

        #endregion
    }
}
