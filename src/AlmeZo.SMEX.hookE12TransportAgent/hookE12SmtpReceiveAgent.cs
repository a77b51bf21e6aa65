/*
 * Connects the scan engine to the SMTP receive stage. At end of data, each message is handed to
 * the engine together with its SMTP session, through a COM proxy that the factory creates for the
 * engine GUID and shares with every agent. The handler can dump the MIME first, then takes the
 * async context and calls Invoke with a mail action built around the event source. If anything
 * throws, the error is logged, and a context that was already taken is completed so the event is
 * not left waiting.
 */
using System;
using AlmeZo.SMEX.Utilities;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// The SMTP receive agent factory that Exchange's transport service loads.
    /// </summary>
    public sealed class hookE12SmtpReceiveAgentFactory : SmtpReceiveAgentFactory
    {
        /// <summary>
        /// The routing factory reads this field too, so both stages address one engine.
        /// </summary>
        internal static Guid s_GuidhookE12ScanEngine = new Guid("FCD70958-048E-4872-BD5C-B0C301F900BA");

        private hookE12ComProxy m_ComProxy;

        public hookE12SmtpReceiveAgentFactory()
        {
            utilE12TransportScanConfig.Instance.Startup();
            m_ComProxy = new hookE12ComProxy(s_GuidhookE12ScanEngine);
        }

        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new hookE12SmtpReceiveAgent(m_ComProxy);
        }

        public override void Close()
        {
            m_ComProxy.Dispose();
            utilE12TransportScanConfig.Instance.Dispose();
        }
    }

    /// <summary>
    /// Hands each message to the scan engine at the end of data.
    /// </summary>
    public sealed class hookE12SmtpReceiveAgent : SmtpReceiveAgent
    {
        private hookE12ComProxy m_ComProxy;

        public hookE12SmtpReceiveAgent(hookE12ComProxy comProxy)
        {
            m_ComProxy = comProxy;
            OnEndOfData += new EndOfDataEventHandler(EndOfDataHandler);
        }

        private void EndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            AgentAsyncContext asyncContext = null;
            try
            {
                // Unlike the routing stage, the wrapper here also receives the SMTP session.
                hookE12MailItem mailItem = new hookE12MailItem(e.MailItem, e.SmtpSession);
                hookE12MailActionSmtpReceiveAgent mailAction = new hookE12MailActionSmtpReceiveAgent(source);
                hookScanSession session = null;
                if (utilE12TransportScanConfig.Instance.DumpMailBetweenTransportScan)
                {
                    session = new hookScanSession();
                    session.DumpMailContent(e.MailItem.GetMimeReadStream(), DumpPoint.DUMP_BEFORE);
                }

                asyncContext = GetAgentAsyncContext();
                // The receive stage calls Invoke rather than InvokeEx and passes no hook type.
                m_ComProxy.Invoke(asyncContext, mailItem, mailAction, session);
            }
            catch (Exception except)
            {
                utilDebug.LogException(except, "hookE12SmtpReceiveAgent::EndOfDataHandler");
                if (asyncContext != null)
                {
                    asyncContext.Complete();
                }
            }
        }
    }
}
