/*
 * Exposes one transport mail item through COM-style message-property, recipient and SMTP-command
 * interfaces, backed by an in-memory property bag and two streams. The constructor copies metadata
 * from the mail item into an integer-keyed dictionary with the Put methods. A caller then reads
 * those values with the Get methods, reads MIME bytes through ReadContent and writes replacement
 * bytes into a memory stream through WriteContent. The SMTP setters record a status code, enhanced
 * code, response text and command status. AsyncCompletion ends the sequence: it dumps content to
 * the scan session, applies the verdict through the mail action, completes the async context and
 * drops the item and action references.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using AlmeZo.SMEX.Utilities;
using System.Collections;
using System.IO;
using Microsoft.Exchange.Data.Transport;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// Every interface here shares the one property store, keyed by the numeric IDs of the enums
    /// below. A value put through one interface can be read back through any Get method that
    /// expects the same value type and uses the same ID.
    /// </summary>
    internal class hookE12InteropContext : hookE12IProxyCallback,
        Interop.MailMsgLib.IMailMsgProperties, Interop.MailMsgLib.IMailMsgPropertyManagement,
        Interop.MailMsgLib.IMailMsgRecipients, Interop.MailMsgLib.ISmtpInCommandContext,
        Interop.MailMsgLib.ISmtpInCallbackContext, Interop.MailMsgLib.ISmtpInCallbackSink
    {
        /// <summary>
        /// AllocPropIDRange accepts this range GUID and answers with I_SMTP_MAIL_MSG_CUSTOM_PROP as
        /// the first ID.
        /// </summary>
        static Guid CLSID_SmexSmtpMsgCustomProp = new Guid("{0xE9998E2D,0x3630,0x4B1A,{0x8D,0xFA,0xE5,0x8D,0x1E,0x9D,0x25,0x84}}");

        /// <summary>
        /// AllocPropIDRange accepts this range GUID and answers with I_SCL_CUSTOM_PROP as the first
        /// ID.
        /// </summary>
        static Guid CLSID_ContentFilterProperties = new Guid("{0x7dcc70e8, 0xf06a, 0x42ed, {0x89, 0xee, 0xdc, 0xd2, 0xfb, 0xad, 0x95, 0xa4}}");	

        /// <summary>
        /// This is the largest block AllocPropIDRange grants for either GUID; asking for more
        /// throws.
        /// </summary>
        const int I_CUSTOM_PROP_ID_COUNT = 1024;
        /// <summary>
        /// _SmtpMailMsgCustomProp counts up from this value, so IMMPID_MCP_SMTP_SERVER_INSTANCE is
        /// 1025.
        /// </summary>
        const int I_SMTP_MAIL_MSG_CUSTOM_PROP = 1024;
        const int I_SMTP_MAIL_MSG_CUSTOM_PROP_END = 2048;
        /// <summary>
        /// The content filter block starts one past the custom block's end, so the blocks 1024–2048
        /// and 2049–3073 never overlap.
        /// </summary>
        const int I_SCL_CUSTOM_PROP = 2049;
        const int I_SCL_CUSTOM_PROP_END = 3073;

        /// <summary>
        /// Standard property IDs are numbered implicitly from 4096: IMMPID_MP_CONNECTION_IP_ADDRESS
        /// is 4105 and IMMPID_MP_MESSAGE_STATUS is 4116. Inserting or reordering a member shifts
        /// every later ID and breaks agreement with whoever reads these IDs from the bag.
        /// </summary>
        private enum IMMPID_MP_ENUM
        {
            IMMPID_MP_RECIPIENT_LIST = 4096,
            IMMPID_MP_CONTENT_FILE_NAME,
            IMMPID_MP_SENDER_ADDRESS_SMTP,
            IMMPID_MP_SENDER_ADDRESS_X500,
            IMMPID_MP_SENDER_ADDRESS_X400,
            IMMPID_MP_SENDER_ADDRESS_LEGACY_EX_DN,
            IMMPID_MP_DOMAIN_LIST,
            IMMPID_MP_PICKUP_FILE_NAME,
            IMMPID_MP_AUTHENTICATED_USER_NAME,
            IMMPID_MP_CONNECTION_IP_ADDRESS,
            IMMPID_MP_HELO_DOMAIN,
            IMMPID_MP_EIGHTBIT_MIME_OPTION,
            IMMPID_MP_CHUNKING_OPTION,
            IMMPID_MP_BINARYMIME_OPTION,
            IMMPID_MP_REMOTE_AUTHENTICATION_TYPE,
            IMMPID_MP_ERROR_CODE,
            IMMPID_MP_DSN_ENVID_VALUE,
            IMMPID_MP_DSN_RET_VALUE,
            IMMPID_MP_REMOTE_SERVER_DSN_CAPABLE,
            IMMPID_MP_ARRIVAL_TIME,
            IMMPID_MP_MESSAGE_STATUS,
            IMMPID_MP_EXPIRE_DELAY,
            IMMPID_MP_EXPIRE_NDR,
            IMMPID_MP_LOCAL_EXPIRE_DELAY,
            IMMPID_MP_LOCAL_EXPIRE_NDR,
            IMMPID_MP_ARRIVAL_FILETIME,
            IMMPID_MP_HR_CAT_STATUS,
            IMMPID_MP_MSG_GUID,
            IMMPID_MP_SUPERSEDES_MSG_GUID,
            IMMPID_MP_SCANNED_FOR_CRLF_DOT_CRLF,
            IMMPID_MP_FOUND_EMBEDDED_CRLF_DOT_CRLF,
            IMMPID_MP_MSG_SIZE_HINT,
            IMMPID_MP_RFC822_MSG_ID,
            IMMPID_MP_RFC822_MSG_SUBJECT,
            IMMPID_MP_RFC822_FROM_ADDRESS,
            IMMPID_MP_RFC822_TO_ADDRESS,
            IMMPID_MP_RFC822_CC_ADDRESS,
            IMMPID_MP_RFC822_BCC_ADDRESS,
            IMMPID_MP_CONNECTION_SERVER_IP_ADDRESS,
            IMMPID_MP_SERVER_NAME,
            IMMPID_MP_SERVER_VERSION,
            IMMPID_MP_NUM_RECIPIENTS,
            IMMPID_MP_X_PRIORITY,
            IMMPID_MP_FROM_ADDRESS,
            IMMPID_MP_SENDER_ADDRESS,
            IMMPID_MP_DEFERRED_DELIVERY_FILETIME,
            IMMPID_MP_SENDER_ADDRESS_OTHER,
            IMMPID_MP_ORIGINAL_ARRIVAL_TIME,
            IMMPID_MP_MSGCLASS,
            IMMPID_MP_CONTENT_TYPE,
            IMMPID_MP_ENCRYPTION_TYPE,
            IMMPID_MP_CONNECTION_SERVER_PORT,
            IMMPID_MP_CLIENT_AUTH_USER,
            IMMPID_MP_CLIENT_AUTH_TYPE,
            IMMPID_MP_CRC_GLOBAL,
            IMMPID_MP_CRC_RECIPS,
            IMMPID_MP_INBOUND_MAIL_FROM_AUTH 
        }

        /// <summary>
        /// IDs count up from I_SCL_CUSTOM_PROP: SCL is 2049, SMEX_VALID_RULE_ID is 2050 and
        /// SMEX_GLOBAL_POLICY_MATCHING_RESULT is 2064. CFMPROPS_COUNT is set explicitly to 100,
        /// outside that sequence.
        /// </summary>
        public enum _ContentFilterProperties
        {
            IMMPID_CFMP_CONTENT_FILTER_SCL = I_SCL_CUSTOM_PROP,
            SMEX_VALID_RULE_ID, 
            SMEX_RESOLVED_RECIPIENT_SET,
            SMEX_POLICY_MATCHING_RESULT,
            SMEX_POLICY_RULES,
            SMEX_SENDER_ADDRESS,
            SMEX_TRUST_SCANNED_MAIL,
            SMEX_RECIPIENT_DOMAIN_LIST,
            SMEX_SMART_SCAN_SUSPICIOUS,
            SMEX_ENVELOPE_RECIPIENT,
            SMEX_ENVELOPE_TO_ADDRESS,
            SMEX_ENVELOPE_CC_ADDRESS,
            SMEX_ENVELOPE_BCC_ADDRESS,
            SMEX_ENVELOPE_SUBJECT,
            SMEX_MAIL_SEND_TIME,
            SMEX_GLOBAL_POLICY_MATCHING_RESULT,
            CFMPROPS_COUNT = 100
        }


        /// <summary>
        /// Custom IDs run from 1024. IMMPID_MCP_SMTP_SYSTEM_MESSAGE is 1037,
        /// IMMPID_MCP_SMTP_ALL_TRUST_SCAN is 1038, and the two VA flag IDs are 1039 and 1040, all
        /// inside the block AllocPropIDRange hands out.
        /// </summary>
        public enum _SmtpMailMsgCustomProp {
            IMMPID_MCP_SMTP_INCOMING_MSG = I_SMTP_MAIL_MSG_CUSTOM_PROP,       // B-O
            IMMPID_MCP_SMTP_SERVER_INSTANCE            // DW-O
            , IMMPID_MCP_SMTP_SESSION_AUTHENTICATE     // DW-O
            , IMMPID_MCP_SMTP_SESSION_AUTHENTICATED_USERNAME   // S-O
            , IMMPID_MCP_SMTP_TAKE_DELETE_ACTION       // DW-I
            , IMMPID_MCP_SMTP_TAKE_QUARANTINE_ACTION   // DW-I
            , IMMPID_MCP_SMTP_SERVER_NAME              // S-O.  Needed so can use the data write filters.
            , IMMPID_MCP_MESSAGE_SOURCE_TYPE           // DW-O
            , IMMPID_MCP_OUTBOUND_MESSAGE_FLAG         // B-O.  a bool if set, this is an OUTbound msg.
            , IMMPID_MCP_SMTP_TAKE_DISCONNECT_ACTION   // DW-I
            , IMMPID_MCP_SMTP_ERROR_CODE               // DW-I
            , IMMPID_MCP_SMTP_ERROR_MESSAGE            // S-I
            , IMMPID_MCP_SMTP_MESSAGE_GUID             // S-I
            , IMMPID_MCP_SMTP_SYSTEM_MESSAGE           // DW-O
            , IMMPID_MCP_SMTP_ALL_TRUST_SCAN           // S-I, All trust scan done by VSAPI (temp file locations & file name)
            , IMMPID_MCP_SMTP_VA_ANALYZED_FLAG_FILE    // S-I, Comma-separated UUIDs of file metadatas that need to be written into header
            , IMMPID_MCP_SMTP_VA_ANALYZED_FLAG_URL  // S-I, Comma-separated UUIDs of URL metadatas that need to be written into header
            , SMEX_SMTP_MCP_PROPS_COUNT = 50
        }

        /// <summary>
        /// These values are stored under IMMPID_MP_MESSAGE_STATUS. SetMailProperties seeds
        /// MP_STATUS_SUCCESS (0), and TakeMailAction deletes the mail only when a caller has
        /// replaced it with MP_STATUS_ABORT_DELIVERY (2).
        /// </summary>
        enum MP_STATUS
        {
            MP_STATUS_SUCCESS = 0,
            MP_STATUS_RETRY,
            MP_STATUS_ABORT_DELIVERY,
            MP_STATUS_BAD_MAIL,
            MP_STATUS_SUBMITTED,
            MP_STATUS_CATEGORIZED
        };
        /// <summary>
        /// AsyncCompletion completes this context once and then nulls it, so a second
        /// AsyncCompletion call does not complete it again.
        /// </summary>
        private AgentAsyncContext m_AsyncCompletionCallback = null;
        private hookE12IMailItem m_MailItem = null;
        private hookE12IMailAction m_MailAction = null;
        /// <summary>
        /// Every byte passed to WriteContent ends up here. A non-zero length is what
        /// GetContentSize, AsyncCompletion and TakeMailAction treat as rewritten content.
        /// </summary>
        private MemoryStream m_WriteStream = new MemoryStream();
        /// <summary>
        /// Values are boxed int for DWORD and bool properties and string for string properties.
        /// Each Get casts to the type it expects, so a missing ID throws KeyNotFoundException and a
        /// wrong-typed value throws InvalidCastException.
        /// </summary>
        private Dictionary<int, object> m_Properties = new Dictionary<int, object>();
        /// <summary>
        /// The mail item fills this list in SetMailProperties, and DomainItem serves it by index.
        /// </summary>
        private ArrayList m_Domains = new ArrayList();
        /// <summary>
        /// The MIME stream is captured at construction; GetContentSize uses only its Length.
        /// </summary>
        private Stream m_ReadStream = null;
        private hookIScanSession m_Session = null;
        /// <summary>
        /// The SMTP status code, response text and enhanced code are set through the
        /// ISmtpInCommandContext setters and read only by TakeMailAction.
        /// </summary>
        private uint m_uiSmtpErrorCode = 0;
        private string m_strSmtpErrorMessage = "";
        private string m_strSmtpEnhancedErrorCode = "";
        /// <summary>
        /// The initial value equals the one TakeMailAction tests to choose the disconnect branch;
        /// any other value set through SetCommandStatus selects the verdict branch.
        /// </summary>
        private uint m_uiCommandStatus = 65536;

        /// <summary>
        /// The bag is filled here, so every property exists before the object is handed on. An
        /// exception from the mail item while filling, other than the guarded send time, propagates
        /// out of the constructor.
        /// </summary>
        public hookE12InteropContext(AgentAsyncContext asyncComplete, hookE12IMailItem mailItem, hookE12IMailAction mailAction, hookIScanSession session)
        {
            m_AsyncCompletionCallback = asyncComplete;
            m_MailItem = mailItem;
            m_MailAction = mailAction;
            m_Session = session;
            
            // check if agent is SmtpReceiveAgent, to avoid long message because load all recipients
            if (mailAction is hookE12MailActionSmtpReceiveAgent)
                SetMailProperties(true);
            else
                SetMailProperties(false);
        }

        /// <summary>
        /// Returns the local machine name, which is stored as the server name property.
        /// </summary>
        private string GetTransportScanConfigName()
        {
            return System.Environment.MachineName;
        }

        /// <summary>
        /// Each Put replaces any earlier value under its ID, so the last write wins. With
        /// bIsSmtpReceiveAgent true, the recipient-derived properties are stored as empty strings
        /// rather than left out, so reading them returns an empty value instead of throwing on a
        /// missing key.
        /// </summary>
        private void SetMailProperties(bool bIsSmtpReceiveAgent)
        {
            // This stream is kept only so GetContentSize can report its length while nothing has
            // been written.
            m_ReadStream = m_MailItem.GetMIMEStream();

            PutDWORD((uint)_SmtpMailMsgCustomProp.IMMPID_MCP_SMTP_INCOMING_MSG, 1);
            // put the machine name as the transport server name
            PutStringW((uint)_SmtpMailMsgCustomProp.IMMPID_MCP_SMTP_SERVER_NAME, GetTransportScanConfigName());

            PutStringW((uint)IMMPID_MP_ENUM.IMMPID_MP_CONNECTION_SERVER_IP_ADDRESS, m_MailItem.GetConnectionServerIPAddress());
            PutStringW((uint)IMMPID_MP_ENUM.IMMPID_MP_CONNECTION_IP_ADDRESS, m_MailItem.GetConnectionIPAddress());

            string strRecipients = "";
            
            // if this agent is SmtpReceive Agent, ignore get list of recipients (for performance consideration)   
            if (bIsSmtpReceiveAgent)
            {
                utilDebug.LogMsg("Is SmtpReceiveAgent, skip to get recipient.", "hookE12InteropContext::SetMailProperties");                
                PutStringW((uint)IMMPID_MP_ENUM.IMMPID_MP_RFC822_TO_ADDRESS, "");
            }
            else
            {
                strRecipients = m_MailItem.GetRecipients();
                PutStringW((uint)IMMPID_MP_ENUM.IMMPID_MP_RFC822_TO_ADDRESS, strRecipients);
            }


            // Seeding the status means TakeMailAction's GetDWORD finds a value. A scanner asks for
            // deletion by overwriting it with MP_STATUS_ABORT_DELIVERY.
            PutDWORD((uint)IMMPID_MP_ENUM.IMMPID_MP_MESSAGE_STATUS, (uint)MP_STATUS.MP_STATUS_SUCCESS);
            PutStringW((uint)IMMPID_MP_ENUM.IMMPID_MP_RFC822_MSG_ID, m_MailItem.GetMessageID());
            PutStringW((uint)IMMPID_MP_ENUM.IMMPID_MP_RFC822_FROM_ADDRESS, m_MailItem.GetFromAddress());


            // Arrival time is stored as the decimal text of its UTC FILETIME, not as a DWORD, so a
            // reader must use a string Get and parse a 64-bit number.
            DateTime timeArrival = m_MailItem.GetDateTimeReceived();
            long longArrivalTime = timeArrival.ToFileTimeUtc();
            PutStringW((uint)IMMPID_MP_ENUM.IMMPID_MP_ARRIVAL_FILETIME, longArrivalTime.ToString());

            // m_Domains is filled by reference for later DomainItem calls.
            m_MailItem.GetDomains(ref m_Domains);

            // SCL is stored on both branches so TakeMailAction can read it back. A negative SCL
            // wraps through the uint cast: -1 becomes 4294967295, which PutDWORD stores as int -1.
            int nSCL;
            if ( m_MailItem.GetSCL( out nSCL) == true)
            {
                PutDWORD((uint)_ContentFilterProperties.IMMPID_CFMP_CONTENT_FILTER_SCL, (uint)nSCL);
                utilDebug.LogMsg(string.Format("SCL value read from x header: {0}", nSCL), "hookE12InteropContext::SetMailProperties");
            }
            else
            {
                // we have to put a default value to avoid the exception exposed to exchange context
                utilDebug.LogMsg("SCL value does not exist, put a default scl value 0", "hookE12InteropContext::SetMailProperties");
                PutDWORD((uint)_ContentFilterProperties.IMMPID_CFMP_CONTENT_FILTER_SCL, 0);
            }

            PutDWORD((uint)_ContentFilterProperties.SMEX_VALID_RULE_ID, (uint)m_MailItem.GetValidRuleID());

            if (bIsSmtpReceiveAgent)
            {
                PutStringW((uint)_ContentFilterProperties.SMEX_RESOLVED_RECIPIENT_SET, "");
            }
            else
            {
                PutStringW((uint)_ContentFilterProperties.SMEX_RESOLVED_RECIPIENT_SET, m_MailItem.GetNonGroupRecipients());
            }

            PutStringW((uint)_ContentFilterProperties.SMEX_SENDER_ADDRESS, m_MailItem.GetSenderInfo());          
            PutStringW((uint)_ContentFilterProperties.SMEX_RECIPIENT_DOMAIN_LIST, m_MailItem.GetRecipientDomainListStr());

            if (bIsSmtpReceiveAgent)
            {
                PutStringW((uint)_ContentFilterProperties.SMEX_ENVELOPE_TO_ADDRESS, "");
                PutStringW((uint)_ContentFilterProperties.SMEX_ENVELOPE_RECIPIENT, "");
            }
            else
            {
                string strEnvelopeToAddress, strEnvelopeCcAddress, strEnvelopeBccAddress;
                m_MailItem.GetEnvelopeRecipientByType(out strEnvelopeToAddress, out strEnvelopeCcAddress, out strEnvelopeBccAddress);
                PutStringW((uint)_ContentFilterProperties.SMEX_ENVELOPE_TO_ADDRESS, strEnvelopeToAddress);

                // Cc and Bcc are stored only when non-empty, so reading those IDs for a mail
                // without them throws on the missing key.
                if (strEnvelopeCcAddress != "")
                    PutStringW((uint)_ContentFilterProperties.SMEX_ENVELOPE_CC_ADDRESS, strEnvelopeCcAddress);

                if (strEnvelopeBccAddress != "")
                    PutStringW((uint)_ContentFilterProperties.SMEX_ENVELOPE_BCC_ADDRESS, strEnvelopeBccAddress);

                PutStringW((uint)_ContentFilterProperties.SMEX_ENVELOPE_RECIPIENT, m_MailItem.GetRecipients());
            }
            PutStringW((uint)_ContentFilterProperties.SMEX_ENVELOPE_SUBJECT, m_MailItem.GetSubject());

            // get the policy group info
            string strPolicyGroup = null;
            // Policy rules are stored only when GetPolicyGroup returns true; otherwise the ID
            // stays absent.
            if (m_MailItem.GetPolicyGroup(out strPolicyGroup) == true)
            {
                PutStringW((uint)_ContentFilterProperties.SMEX_POLICY_RULES, strPolicyGroup);
            }

            // This property and the trust property below act as flags. Only their presence
            // matters, so each holds an empty string when its condition is true and is absent
            // otherwise.
            if (m_MailItem.IsForkMailOfGlobalWL())
            {
                PutStringW((uint)_ContentFilterProperties.SMEX_GLOBAL_POLICY_MATCHING_RESULT, "");
            }

            if (m_MailItem.IsTrustMail() == true)
            {
                utilDebug.LogMsg("This is trust mail", "hookE12InteropContext::SetMailProperties");
                // do not set if not trusted
                PutStringW((uint)_ContentFilterProperties.SMEX_TRUST_SCANNED_MAIL, "");
            }


            // Only the send time is guarded. If getting or converting it throws, the exception is
            // logged and SMEX_MAIL_SEND_TIME is simply not stored.
            try
            {
                // Mail send time
                DateTime timeSend = m_MailItem.GetDateTimeSent();
                long longSendTime = timeSend.ToFileTimeUtc();
                PutStringW((uint)_ContentFilterProperties.SMEX_MAIL_SEND_TIME, longSendTime.ToString());
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "hookE12InteropContext::SetMailProperties");
            }
            
            // system notification mail for scanning purpose
            int nIsSystemMessageForScan = (m_MailItem.IsSystemMessageForScan() == true ? 1 : 0);
            PutDWORD((uint)_SmtpMailMsgCustomProp.IMMPID_MCP_SMTP_SYSTEM_MESSAGE, (uint)nIsSystemMessageForScan);
        }

        /// <summary>
        /// The rewritten stream is dumped before TakeMailAction may hand it to the mail item. The
        /// commit dump reads the item's MIME stream afterwards, so it sees the applied verdict. An
        /// exception in these steps is logged and does not stop completion: the context is still
        /// completed and the item and action references are still dropped, after which ReadContent
        /// and TakeMailAction cannot run on this instance.
        /// </summary>
        public void AsyncCompletion()
        {
            utilDebug.LogFuncCallIn("hookE12InteropContext::AsyncCompletion()", "hookE12InteropContext::AsyncCompletion()");
            try
            {
                // The after-scan dump is skipped when nothing was written, so it appears only for
                // rewritten content.
                if (m_Session != null && m_WriteStream.Length > 0)
                {
                    m_Session.DumpMailContent(m_WriteStream, DumpPoint.DUMP_AFTER);
                }
                                
                TakeMailAction();

                if (m_Session != null)
                {
                    // this function will call mapi, so we need it to be done after mailitem become readable
                    m_Session.DumpMailContent(m_MailItem.GetMIMEStream(), DumpPoint.DUMP_COMMIT);
                }

            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "hookE12InteropContext::AsyncCompletion");
            }

            if (m_AsyncCompletionCallback != null)
            {
                m_AsyncCompletionCallback.Complete();
                m_AsyncCompletionCallback = null;
            }

            m_MailItem = null;
            m_MailAction = null;

            utilDebug.LogFuncCallOut("hookE12InteropContext::AsyncCompletion()", "hookE12InteropContext::AsyncCompletion()");
        }

        /// <summary>
        /// The branch is chosen by m_uiCommandStatus. The disconnect branch uses the code, enhanced
        /// code and text recorded by the SMTP setters. The other branch takes its verdict from
        /// properties a scanner left in m_Properties.
        /// </summary>
        private void TakeMailAction()
        {
            if (65536 == m_uiCommandStatus)
            {
                // MP_OK;
                // no hard coded 65536 in LogMsg					
                utilDebug.LogMsg(string.Format("Disconnect the SMTP session ({0}, {1}, {2})", m_uiSmtpErrorCode, m_strSmtpEnhancedErrorCode, m_strSmtpErrorMessage), "hookE12InteropContext::TakeMailAction()");
                // For code 10000, fixed values are sent instead of the recorded ones and the mail
                // is also deleted. For any other code, such as 554 with "5.7.1" and a text from
                // SetResponse, the three recorded values pass through unchanged and the mail is
                // not deleted.
                if (m_uiSmtpErrorCode == 10000) // MP_E_DROP_CONNECTION
                {
                    m_MailAction.Disconnect(550, "5.7.1", "");
                    m_MailAction.Delete();
                }
                else
                {
                    m_MailAction.Disconnect(m_uiSmtpErrorCode, m_strSmtpEnhancedErrorCode, m_strSmtpErrorMessage);
                }
            }
            else
            {
                uint dwMessageAction;
                // SetMailProperties seeds this ID, so the lookup finds a value; it throws only if
                // a caller stored a string under it.
                GetDWORD((uint)IMMPID_MP_ENUM.IMMPID_MP_MESSAGE_STATUS, out dwMessageAction);
                if (dwMessageAction == (uint)MP_STATUS.MP_STATUS_ABORT_DELIVERY)
                {
                    utilDebug.LogMsg("Delete Mail", "hookE12InteropContext::TakeMailAction()");
                    // if verdict is Delete, delete
                    m_MailAction.Delete();
                }
                else
                {
                    // The content is replaced before the header and SCL writes that follow.
                    if (m_WriteStream.Length > 0)
                    {
                        // need to update MIMEStream                        
                        utilDebug.LogMsg("Modify content", "hookE12InteropContext::TakeMailAction()");
                        m_MailItem.SetMIMEStream(m_WriteStream);
                    }

                    // Each header block reads a string property that a scanner may have set. A
                    // missing key or a non-string value throws inside the try, which only logs and
                    // skips that header, so one absent property does not block the others.
                    // GetStringA keeps at most the first 8024 characters.
                    StringBuilder strTrustValue = new StringBuilder();
                    try
                    {
                        GetStringA((uint)_SmtpMailMsgCustomProp.IMMPID_MCP_SMTP_ALL_TRUST_SCAN, 8024, strTrustValue);

                        string strHeaderKey = utilE12TransportScanConfig.Instance.XHeaderHelper.GetTrustScanHeader();
                        m_MailItem.WriteHeader(strHeaderKey, strTrustValue.ToString());
                        utilDebug.LogMsg("write trust scan header: " + strTrustValue.ToString(), "hookE12InteropContext::TakeMailAction()");
                    }
                    catch (Exception)
                    {
                        utilDebug.LogMsg("Cannot get property: IMMPID_MCP_SMTP_ALL_TRUST_SCAN", "hookE12InteropContext::TakeMailAction()");
                    }

                    StringBuilder strVAAnalyzedFileValue = new StringBuilder();
                    try
                    {
                        GetStringA((uint)_SmtpMailMsgCustomProp.IMMPID_MCP_SMTP_VA_ANALYZED_FLAG_FILE, 8024, strVAAnalyzedFileValue);

                        string strHeaderKey = utilE12TransportScanConfig.Instance.XHeaderHelper.GetVAAnalyzedHeader(true);
                        m_MailItem.WriteHeader(strHeaderKey, strVAAnalyzedFileValue.ToString());
                        utilDebug.LogMsg("write VA analyzed UUID header for file: " + strVAAnalyzedFileValue.ToString(), "hookE12InteropContext::TakeMailAction()");
                    }
                    catch (Exception)
                    {
                        utilDebug.LogMsg("Cannot get property: IMMPID_MCP_SMTP_VA_ANALYZED_FLAG_FILE", "hookE12InteropContext::TakeMailAction()");
                    }

                    StringBuilder strVAAnalyzedUrlValue = new StringBuilder();
                    try
                    {
                        GetStringA((uint)_SmtpMailMsgCustomProp.IMMPID_MCP_SMTP_VA_ANALYZED_FLAG_URL, 8024, strVAAnalyzedUrlValue);

                        string strHeaderKey = utilE12TransportScanConfig.Instance.XHeaderHelper.GetVAAnalyzedHeader(false);
                        m_MailItem.WriteHeader(strHeaderKey, strVAAnalyzedUrlValue.ToString());
                        utilDebug.LogMsg("write VA analyzed UUID header for URL: " + strVAAnalyzedUrlValue.ToString(), "hookE12InteropContext::TakeMailAction()");
                    }
                    catch (Exception)
                    {
                        utilDebug.LogMsg("Cannot get property: IMMPID_MCP_SMTP_VA_ANALYZED_FLAG_URL", "hookE12InteropContext::TakeMailAction()");
                    }

                    // vsResult stays 0 when the property is missing, so a missing result is
                    // handled like a non-suspicious one.
                    uint vsResult = 0;
                    try
                    {
                        GetDWORD((uint)_ContentFilterProperties.SMEX_SMART_SCAN_SUSPICIOUS, out vsResult);
                    }
                    catch (Exception)
                    {
                        utilDebug.LogMsg("Cannot get property: SMEX_SMART_SCAN_SUSPICIOUS", "hookE12InteropContext::TakeMailAction()");
                    }

                    // The header is written when the config switch is on and the stored value is
                    // anything but exactly 1; 0, 2 or a missing property all lead to the write.
                    if (utilE12TransportScanConfig.Instance.TrustStoreScan && vsResult != 1)
                    {
                        // when trust scan enabled, write the trusted signed value when VSAPI smart scan does not detect suspicious
                        string strVSValue = utilE12TransportScanConfig.Instance.XHeaderHelper.GetVSValue(0);
                        m_MailItem.WriteHeader(utilE12TransportScanConfig.Instance.XHeaderHelper.GetVSHeader(), strVSValue);
                        utilDebug.LogMsg("TrustStoreScan enabled, write trust header: " + strVSValue, "hookE12InteropContext::TakeMailAction()");
                    }
                    else
                    {
                        utilDebug.LogMsg("TrustStoreScan disabled, skip writing trust header", "hookE12InteropContext::TakeMailAction()");
                    }

                    // update scl
                    try
                    {
                        uint uiSCL;
                        // SCL is read back from the bag, so the value a scanner left through
                        // PutDWORD is what reaches the mail item. The int and uint casts
                        // round-trip, so a stored -1 is set as -1.
                        GetDWORD((uint)_ContentFilterProperties.IMMPID_CFMP_CONTENT_FILTER_SCL, out uiSCL);
                        utilDebug.LogMsg(string.Format("Setting SCL to {0}", (int)uiSCL), "hookE12InteropContext::TakeMailAction()");
                        m_MailItem.SetSCL((int)uiSCL);
                    }
                    catch (Exception)
                    {
                        utilDebug.LogMsg("SCL does not exist, don't update", "hookE12InteropContext::TakeMailAction()");
                        // do nothing
                    }
                }
            }
        }

        #region IMailMsgProperties and IMailMsgPropertyManagement members

        /// <summary>
        /// Each of the two known GUIDs gets a fixed start ID and no allocations are tracked, so
        /// repeated calls with the same GUID get the same start. For example,
        /// CLSID_ContentFilterProperties with cCount 16 returns 2049. Any other GUID, or a cCount
        /// above 1024, throws.
        /// </summary>
        public void AllocPropIDRange(ref Guid rguid, uint cCount, out uint pdwStart)
        {
            if (rguid == CLSID_SmexSmtpMsgCustomProp && cCount <= I_CUSTOM_PROP_ID_COUNT)
            {
                pdwStart = I_SMTP_MAIL_MSG_CUSTOM_PROP;
                return;
            }
            else if (rguid == CLSID_ContentFilterProperties && cCount <= I_CUSTOM_PROP_ID_COUNT)
            {
                pdwStart = I_SCL_CUSTOM_PROP;
                return;
            }
            else
            {
                throw new Exception("Range is not registered");
            }
        }

        public void Commit(Interop.MailMsgLib.IMailMsgNotify pNotify)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        public void CopyContentToFile(ref Interop.MailMsgLib._FIO_CONTEXT pFIOCopy, Interop.MailMsgLib.IMailMsgNotify pNotify)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        public void CopyContentToFileAtOffset(ref Interop.MailMsgLib._FIO_CONTEXT pFIOCopy, uint dwOffset, Interop.MailMsgLib.IMailMsgNotify pNotify)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        public void CopyContentToFileEx(ref Interop.MailMsgLib._FIO_CONTEXT pFIOCopy, int fDotStuffed, Interop.MailMsgLib.IMailMsgNotify pNotify)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        public void ForkForRecipients(out Interop.MailMsgLib.IMailMsgProperties ppNewMessage, out Interop.MailMsgLib.IMailMsgRecipientsAdd ppRecipients)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Reads the boxed int stored by PutBool or PutDWORD. A missing ID or a string value throws
        /// instead of returning a default.
        /// </summary>
        public void GetBool(uint dwPropID, out uint pbValue)
        {
            

            int nValue = (int)m_Properties[(int)dwPropID];
            pbValue = (uint) nValue;
        }

        /// <summary>
        /// The size follows the rewrite state. Once WriteContent has added any bytes, the written
        /// stream's length is reported; otherwise the original MIME stream's length is reported.
        /// </summary>
        public void GetContentSize(out uint pdwSize, Interop.MailMsgLib.IMailMsgNotify pNotify)
        {
            // if there are writing into mailmsg, return writing stream size
            if (m_WriteStream.Length > 0)
            {
                pdwSize = (uint)m_WriteStream.Length;
            }
            else
            {
                pdwSize = (uint)m_ReadStream.Length;
            }
            
        }

        /// <summary>
        /// Uses the same lookup as GetBool; values round-trip through int, so 4294967295 put by
        /// PutDWORD reads back as 4294967295.
        /// </summary>
        public void GetDWORD(uint dwPropID, out uint pdwValue)
        {
            int nValue = (int)m_Properties[(int)dwPropID];
            pdwValue = (uint)nValue;
        }

        public void GetProperty(uint dwPropID, uint cbLength, out uint pcbLength, out byte pbValue)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Clears pszValue, then copies at most cchLength characters. A 10-character value with
        /// cchLength 4 yields its first 4 characters, and cchLength 0 yields an empty string.
        /// Unlike GetStringW, no room is counted for a terminator.
        /// </summary>
        public void GetStringA(uint dwPropID, uint cchLength, StringBuilder pszValue)
        {
            string strContent = (string)m_Properties[(int)dwPropID];
            pszValue.Remove(0, pszValue.Length);
            if (cchLength < strContent.Length)
            {
                pszValue.Append(strContent.Substring(0, (int)cchLength));
            }
            else
            {
                pszValue.Append(strContent);
            }
        }

        /// <summary>
        /// Writes into caller memory and picks its case by cchLength. Zero asks for the required
        /// size in characters, including the terminator, written as a 4-byte little-endian int. A
        /// length of at least text plus one gets the UTF-16 text and a null. For "abc", cchLength 0
        /// writes bytes 04 00 00 00; cchLength 4 or more copies a, b, c, NUL (8 bytes); cchLength 1
        /// to 3 writes only one 2-byte null.
        /// </summary>
        public void GetStringW(uint dwPropID, uint cchLength, IntPtr pbBlock)
        {
            string strContent = (string)m_Properties[(int)dwPropID];


            if(cchLength == 0) //When passing zero for the cchLength. The MailMsg.GetStringW in the exchange provides a special ability that write the Required

            {                                                                //length of the string buffer into the intPtr pbBlock memory blocks.

                // Masking and shifting set the byte order by hand, so the size is little-endian
                // whatever the platform's endianness.
                byte[] arrContent = new byte[4];

                int length = strContent.Length + 1;       //It should contain a terminating null character at the end of the string buffer.

                arrContent[0] = (byte)(length & 0x000000FF);

                arrContent[1] = (byte)((length & 0x0000FF00) >> 8);

                arrContent[2] = (byte)((length & 0x00FF0000) >> 16);

                arrContent[3] = (byte)((length & 0xFF000000) >> 24);

                Marshal.Copy(arrContent, 0, pbBlock, 4);

            }

            else if (cchLength >= strContent.Length + 1)

            {

                // Copying a char array writes 2 bytes per character, so pbBlock must hold 2 ×
                // (Length + 1) bytes.
                char[] arrContent = new char[strContent.Length + 1];

                strContent.ToCharArray().CopyTo(arrContent, 0);

                arrContent[strContent.Length] = '\0';

                Marshal.Copy(arrContent, 0, pbBlock, strContent.Length + 1);

            }

            else

            {

                // A buffer too short for the whole text gets an empty wide string rather than a
                // truncated one.
                Marshal.Copy(new byte[] { 0, 0 }, 0, pbBlock, 2);

            }

        }

        /// <summary>
        /// This StringBuilder form of GetStringW truncates like GetStringA and has no size-query
        /// mode.
        /// </summary>
        public void _GetStringW(uint dwPropID, uint cchLength, StringBuilder pszValue)
        {
            string strContent = (string)m_Properties[(int)dwPropID];
            pszValue.Remove(0, pszValue.Length);
            if (cchLength < strContent.Length)
            {
                pszValue.Append(strContent.Substring(0, (int)cchLength));
            }
            else
            {
                pszValue.Append(strContent);
            }

        }

        public void MapContent(int fWrite, IntPtr ppbContent, ref uint pcContent)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Remove-then-Add replaces any earlier value under the ID, whatever its type, so the
        /// latest Put wins. The flag is stored as an int, so GetBool and GetDWORD can both read it.
        /// </summary>
        public void PutBool(uint dwPropID, uint bValue)
        {
            if (m_Properties.ContainsKey((int)dwPropID))
            {
                m_Properties.Remove((int)dwPropID);
            }

            m_Properties.Add((int)dwPropID, (int)bValue);
        }

        /// <summary>
        /// Follows the same replacement rule as PutBool. Values above int.MaxValue are stored as
        /// negative ints, so 4294967295 becomes -1, and GetDWORD casts them back.
        /// </summary>
        public void PutDWORD(uint dwPropID, uint dwValue)
        {
            if (m_Properties.ContainsKey((int)dwPropID))
            {
                m_Properties.Remove((int)dwPropID);
            }

            m_Properties.Add((int)dwPropID, (int)dwValue);
        }

        public void PutProperty(uint dwPropID, uint cbLength, ref byte pbValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Stores a plain string exactly as PutStringW does, so a value put by either can be read
        /// by GetStringA, GetStringW or _GetStringW.
        /// </summary>
        public void PutStringA(uint dwPropID, string pszValue)
        {
            if (m_Properties.ContainsKey((int)dwPropID))
            {
                m_Properties.Remove((int)dwPropID);
            }

            m_Properties.Add((int)dwPropID, pszValue);
        }

        public void PutStringW(uint dwPropID, string pszValue)
        {
            if (m_Properties.ContainsKey((int)dwPropID))
            {
                m_Properties.Remove((int)dwPropID);
            }

            m_Properties.Add((int)dwPropID, pszValue);
        }

        /// <summary>
        /// Copies dwLength bytes from caller memory and appends them at the stream's current
        /// position, which sits at the end after earlier writes. Two calls of 100 bytes each leave
        /// a 200-byte stream, which GetContentSize then reports. pdwLength reports the full
        /// requested length.
        /// </summary>
        public void WriteContent(uint dwOffset, uint dwLength, out uint pdwLength, IntPtr pbBlock, Interop.MailMsgLib.IMailMsgNotify pNotify)
        {
            // For now, only use inert method to modify mail content, so dwOffset always should be 0
            if (dwOffset != 0)
            {
                throw new Exception("dwOffset != 0 is not supported");
            }

            byte[] content = new byte[dwLength];
            Marshal.Copy(pbBlock, content, 0, (int)dwLength);
            m_WriteStream.Write(content, (int)dwOffset, (int)dwLength);
            pdwLength = dwLength;

        }

       
        #region IMailMsgProperties content reading

        /// <summary>
        /// ReadContent is provided by hookE12IProxyCallback interface
        /// </summary>
        public void ReadContent(uint dwOffset, uint dwLength, out uint pdwLength, IntPtr pbBlock, Interop.MailMsgLib.IMailMsgNotify pNotify)
        {
            // For now, only use inert method to modify mail content, so dwOffset always should be 0

            if (dwOffset != 0)
            {
                throw new Exception("dwOffset != 0 is not supported");
            }

            // pdwLength is the smaller of the request and the MIME length: a 5000-byte stream
            // gives 4096 for dwLength 4096 and 5000 for dwLength 8192. It is set from these
            // lengths, not from what Read returns, and the bytes come from the stream's current
            // position.
            if (dwLength < (uint)m_MailItem.GetMimeStreamLength())
            {
                pdwLength = dwLength;
            }
            else
            {
                pdwLength = (uint)m_MailItem.GetMimeStreamLength();
            }

            byte[] arrayContent = new byte[pdwLength];
            m_MailItem.GetMIMEStream().Read(arrayContent, 0, (int)pdwLength);
            Marshal.Copy(arrayContent, 0, pbBlock, (int)pdwLength);
        }

        #endregion

        public void RebindAfterFork(Interop.MailMsgLib.IMailMsgProperties pOriginalMsg, object pStoreDriver)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Ignores the size; GetContentSize reports the written stream's own length instead.
        /// </summary>
        public void SetContentSize(uint dwSize, Interop.MailMsgLib.IMailMsgNotify pNotify)
        {
        }

        public void UnmapContent(ref byte pbContent)
        {

            throw new Exception("The method or operation is not implemented.");
        }
        #endregion

        #region IMailMsgRecipients members

        public void Commit(uint dwIndex, Interop.MailMsgLib.IMailMsgNotify pNotify)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        public void DomainCount(out uint pdwCount)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns the domain at dwIndex, truncated to cchLength characters like GetStringA.
        /// pdwRecipientIndex echoes dwIndex and pdwRecipientCount is set to the domain count. With
        /// two domains, index 1 returns the second domain and count 2, while index 2 throws.
        /// </summary>
        public void DomainItem(uint dwIndex, uint cchLength, StringBuilder pszValue, out uint pdwRecipientIndex, out uint pdwRecipientCount)
        {

            int nIndex = (int)dwIndex;
            int nLength = (int)cchLength;

            if (nIndex < m_Domains.Count)
            {
                string strDomain = (string)m_Domains[nIndex];
                pszValue.Remove(0, pszValue.Length);
                if (nLength < strDomain.Length)
                    pszValue.Append(strDomain.Substring(0, nLength));
                else
                    pszValue.Append(strDomain);

                pdwRecipientIndex = dwIndex;
                pdwRecipientCount = (uint)m_Domains.Count;
            }
            else
            {
                throw new Exception("Out of index.");
            }
        }

        public void AllocNewList(out Interop.MailMsgLib.IMailMsgRecipientsAdd ppNewList)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void WriteList(Interop.MailMsgLib.IMailMsgRecipientsAdd pNewList)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void SetNextDomain(uint dwDomainIndex, uint dwNextDomainIndex, uint dwFlags)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #region IMailMsgRecipients recipient filter members

        public void InitializeRecipientFilterContext(ref Interop.MailMsgLib._RECIPIENT_FILTER_CONTEXT pContext, uint dwStartingDomain, uint dwFilterFlags, uint dwFilterMask)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void TerminateRecipientFilterContext(ref Interop.MailMsgLib._RECIPIENT_FILTER_CONTEXT pContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void GetNextRecipient(ref Interop.MailMsgLib._RECIPIENT_FILTER_CONTEXT pContext, out uint pdwRecipientIndex)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
        #endregion

        #region IMailMsgRecipientsBase members

        public void Count(out uint pdwCount)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        public void Item(uint dwIndex, uint dwWhichName, uint cchLength, StringBuilder pszName)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        #region ISmtpInCallbackSink members

        public void OnSmtpInCallback(object pServer, object pSession, Interop.MailMsgLib.IMailMsgProperties pMsg, Interop.MailMsgLib.ISmtpInCallbackContext pContext)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        #region ISmtpInCommandContext members

        public void QueryCommand(StringBuilder pszCommand, out uint pdwSize)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryCommandKeyword(StringBuilder pszKeyword, out uint pdwSize)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryNativeResponse(StringBuilder pszNativeResponse, out uint pdwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryResponse(StringBuilder pszResponse, out uint pdwSize)
        {

            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryCommandSize(out uint pdwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryCommandKeywordSize(out uint pdwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryNativeResponseSize(out uint pdwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryResponseSize(out uint pdwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryCommandStatus(out uint pdwCommandStatus)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QuerySmtpStatusCode(out uint pdwSmtpStatus)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryProtocolErrorFlag(out int pfProtocolError)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Keeps the first dwSize characters as the text TakeMailAction passes to Disconnect. A
        /// dwSize greater than the string length throws ArgumentOutOfRangeException.
        /// </summary>
        public void SetResponse(string pszResponse, uint dwSize)
        {
            m_strSmtpErrorMessage = pszResponse.Substring(0, (int)dwSize);
        }

        public void AppendResponse(string pszResponse, uint dwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void SetNativeResponse(string pszNativeResponse, uint dwSize)
        {
            // The prefix kept here becomes the enhanced status argument of Disconnect on the
            // disconnect branch.
            m_strSmtpEnhancedErrorCode = pszNativeResponse.Substring(0, (int)dwSize);
        }

        public void AppendNativeResponse(string pszNativeResponse, uint dwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void SetCommandStatus(uint dwCommandStatus)
        {
            // Any value other than 65536 sends TakeMailAction down the verdict branch instead of
            // disconnecting.
            m_uiCommandStatus = dwCommandStatus;
        }

        public void SetSmtpStatusCode(uint dwSmtpStatus)
        {
            // This becomes the SMTP code passed to Disconnect, and 10000 selects the
            // fixed-response branch that also deletes the mail.
            m_uiSmtpErrorCode = dwSmtpStatus;
        }

        public void SetProtocolErrorFlag(int fProtocolError)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void NotifyAsyncCompletion(uint hrResult)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        #region ISmtpInCommandContext callback members

        public void SetCallback(Interop.MailMsgLib.ISmtpInCallbackSink pICallback)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

        #region IMailMsgRecipientsBase and ISmtpInCallbackContext members

        public void PutProperty(uint dwIndex, uint dwPropID, uint cbLength, ref byte pbValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void GetProperty(uint dwIndex, uint dwPropID, uint cbLength, out uint pcbLength, out byte pbValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void PutStringA(uint dwIndex, uint dwPropID, string pszValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void GetStringA(uint dwIndex, uint dwPropID, uint cchLength, StringBuilder pszValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void PutStringW(uint dwIndex, uint dwPropID, string pszValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void GetStringW(uint dwIndex, uint dwPropID, uint cchLength, StringBuilder pszValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void PutDWORD(uint dwIndex, uint dwPropID, uint dwValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void GetDWORD(uint dwIndex, uint dwPropID, out uint pdwValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void PutBool(uint dwIndex, uint dwPropID, uint dwValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void GetBool(uint dwIndex, uint dwPropID, out uint pdwValue)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryBlob(IntPtr ppbBlob, out uint pdwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryBlobSize(out uint pdwSize)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

    }
}
