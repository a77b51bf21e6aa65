/*
 * Connects the scan engine to Exchange's routing stage. The factory starts the shared scan
 * settings and creates one COM proxy for the engine GUID, and every agent it creates shares that
 * proxy. On submit, the whole message is scanned once with all its recipients. On each routed
 * branch, the handler first picks a policy matching result: the one checked with bGlobalWL false,
 * or else the one checked with true. It then takes one policy group off that result and forks the
 * branch when the group covers only some of its recipients. Both events end in Scan, which may
 * dump the MIME, takes the async context and calls the proxy.
 */
using System;
using System.Collections.Generic;
using AlmeZo.SMEX.Utilities;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// The routing agent factory that Exchange's transport service loads.
    /// </summary>
    public sealed class hookE12RoutingAgentFactory : RoutingAgentFactory
    {
        /// <summary>
        /// This one proxy is shared by every agent this factory creates and is disposed in Close.
        /// </summary>
        private hookE12ComProxy m_ComProxy;

        public hookE12RoutingAgentFactory()
        {
            utilE12TransportScanConfig.Instance.Startup();
            // The GUID comes from the SMTP receive factory, so both stages reach the same scan
            // engine.
            m_ComProxy = new hookE12ComProxy(hookE12SmtpReceiveAgentFactory.s_GuidhookE12ScanEngine);
        }

        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new hookE12RoutingAgent(m_ComProxy);
        }

        public override void Close()
        {
            // The proxy is released before the settings that the constructor started ahead of it.
            m_ComProxy.Dispose();
            utilE12TransportScanConfig.Instance.Dispose();
        }
    }

    /// <summary>
    /// Scans each message on submit with all its recipients, then scans each policy group
    /// of the engine's policy matching result on its own branch of the mail when routed.
    /// </summary>
    public sealed class hookE12RoutingAgent : RoutingAgent
    {
        /// <summary>
        /// Passed to InvokeEx so the engine can tell a submit scan (0) from a routed branch scan
        /// (1).
        /// </summary>
        private const long HOOK_TYPE_SUBMITTED = 0;
        private const long HOOK_TYPE_ROUTED = 1;

        private hookE12ComProxy m_ComProxy;

        public hookE12RoutingAgent(hookE12ComProxy comProxy)
        {
            m_ComProxy = comProxy;
            OnSubmittedMessage += new SubmittedMessageEventHandler(SubmittedMessageHandler);
            OnRoutedMessage += new RoutedMessageEventHandler(RoutedMessageHandler);
        }

        private void SubmittedMessageHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e)
        {
            Scan(source, new hookE12MailItem(e.MailItem), HOOK_TYPE_SUBMITTED);
        }

        private void RoutedMessageHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e)
        {
            hookE12MailItem mailItem = new hookE12MailItem(e.MailItem);
            bool bEmpty;
            bool bGlobalWL;
            // The property checked with false wins. If neither property holds a group, the branch
            // is not scanned. After GetOnePolicyGroupResult has taken the last group, the property
            // is present but empty.
            if (mailItem.CheckPolicyMatchProperty(false, out bEmpty) && !bEmpty)
            {
                bGlobalWL = false;
            }
            else if (mailItem.CheckPolicyMatchProperty(true, out bEmpty) && !bEmpty)
            {
                bGlobalWL = true;
            }
            else
            {
                utilDebug.LogMsg("No policy group left, skip scanning", "hookE12RoutingAgent::RoutedMessageHandler");
                return;
            }

            // This is decided on the stored result as it stands before this branch's group is
            // taken off it.
            bool bSplit = mailItem.IsNeedForMailSplitting(bGlobalWL);
            // This fills m_PolicyRcpAddressDict with the taken group's addresses, which the loop
            // below matches by address string.
            mailItem.GetOnePolicyGroupResult(bGlobalWL);
            if (bSplit)
            {
                List<EnvelopeRecipient> branchRecipients = new List<EnvelopeRecipient>();
                foreach (EnvelopeRecipient recipient in e.MailItem.Recipients)
                {
                    if (mailItem.m_PolicyRcpAddressDict.ContainsKey(recipient.Address.ToString()))
                    {
                        branchRecipients.Add(recipient);
                    }
                }
                if (branchRecipients.Count < e.MailItem.Recipients.Count)
                {
                    source.Fork(branchRecipients);
                    mailItem.SetIsForkedMail(true);
                }
            }
            // This is set on every branch that reaches the scan, whether it was forked or not.
            mailItem.SetForkMailOfGlobalWL(bGlobalWL);
            Scan(source, mailItem, HOOK_TYPE_ROUTED);
        }

        private void Scan(QueuedMessageEventSource source, hookE12MailItem mailItem, long lHookType)
        {
            // Declared outside the try so the catch can complete a context that was already taken.
            AgentAsyncContext asyncContext = null;
            try
            {
                hookE12MailActionRoutingAgent mailAction = new hookE12MailActionRoutingAgent(source);
                hookScanSession session = null;
                if (utilE12TransportScanConfig.Instance.DumpMailBetweenTransportScan)
                {
                    session = new hookScanSession();
                    session.DumpMailContent(mailItem.m_MailItem.GetMimeReadStream(), DumpPoint.DUMP_BEFORE);
                }

                // Once the context is taken, the event waits for Complete. This method calls
                // Complete only on failure.
                asyncContext = GetAgentAsyncContext();
                m_ComProxy.InvokeEx(asyncContext, mailItem, mailAction, session, lHookType);
            }
            catch (Exception except)
            {
                utilDebug.LogException(except, "hookE12RoutingAgent::Scan");
                // This is null when the exception came before the context was taken, for example
                // from the dump, so there is nothing to complete.
                if (asyncContext != null)
                {
                    asyncContext.Complete();
                }
            }
        }
    }
}
