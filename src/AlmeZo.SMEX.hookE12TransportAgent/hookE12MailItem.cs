/*
 * Wraps an Exchange transport MailItem, and optionally its SMTP session, behind hookE12IMailItem
 * so scanning code can read and replace MIME content, read and write headers, and read recipient
 * and sender data. It also keeps the state for splitting a message by policy group.
 * GetNonGroupRecipients classifies recipients once and caches index lists. SetPolicyMatchingResult
 * turns index-based matching results into address-based strings kept as transport properties, and
 * IsNeedForMailSplitting, GetOnePolicyGroupResult and GetPolicyGroup read them back, consuming one
 * group per call. UnsafeNativeMethods exposes COM object creation from ole32.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Mime;
using AlmeZo.SMEX.Utilities;
using System.IO;
using Microsoft.Win32;


namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// Each instance wraps one message. The per-instance flags and lists below carry state between
    /// calls on the same item, while the skip-system-mail setting is static and shared by all
    /// instances.
    /// </summary>
    public class hookE12MailItem : hookE12IMailItem
    {
        /// <summary>
        /// Every accessor reads or writes through this item, so it must be non-null.
        /// </summary>
        public MailItem m_MailItem;
        /// <summary>
        /// Stays null when the one-argument constructor is used, which makes GetConnectionIPAddress
        /// fall back to the loopback address.
        /// </summary>
        private SmtpSession m_SmtpSession = null;

        // for: splitting mail
        #region property define
        //you can get the X-MS-Exchange-Organization-SCL value from mail header item, SCL type is a integer value varies from 0 to 9. 
        //SCL 0 means the mail is Non-Junk, SCL 9 means the mail is heavy junk mail.
        //SCL is stands for Spam Confidence Level.
        //-1 means that we can't get the SCL value from mail header
        //getting this value can help us to improve spam mail detection performance and detect whether the spam patterns are effective.
        private const string g_sSCLXHeader = "X-MS-Exchange-Organization-SCL";

        //new flag between evt matching handler and transport agent
        //this is the flag for if the matching handler find some policy group result or not
        //dc158719
        private const string g_sPolicyMatchingResult = "SMEX.Transport.PolicyMatching.Result";

        //fix bug 4850681
        //set another falg for Global Approved Sender List 
        private const string g_sGlobalMatchingResult = "SMEX.Transport.GlobalMatching.Result";
        #endregion

        // for: splitting mail
        #region member define
        // for mail that has group recipienters, policy matching results follows the group recipientor
        private bool m_bHasGroup;
        /// <summary>
        /// Set by the caller through SetIsForkedMail and only reported back by IsForkedMail; no
        /// other member of this class reads it.
        /// </summary>
        private bool m_bForkedMail;               //indicate if this is a forked mail
        /// <summary>
        /// Holds the one policy group taken by the last GetOnePolicyGroupResult call, as
        /// "recipients&lt;TAB&gt;policy fields"; GetPolicyGroup returns the part after the first
        /// tab.
        /// </summary>
        private string m_sPolicyGroup;             //the policy group we should fork
        /// <summary>
        /// False until GetNonGroupRecipients has finished once. While it is false, that method also
        /// fills the group and non-group index lists and m_bHasGroup, so later calls do not add the
        /// same indexes again.
        /// </summary>
        private bool m_bGroupInfoInit;
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE from which the SkipScanSystemEmail value is read.
        /// </summary>
        private const string REG_KEY_PRODUCT_CV = @"SOFTWARE\AlmeZo\ScanMail for Exchange\CurrentVersion";
        /// <summary>
        /// Shared by all instances; a value of 1 lets IsSystemMessageForScan report system messages
        /// as skippable. It is filled from the registry and defaults to 1 when the value is absent.
        /// </summary>
        public static int s_iSkipScanSystemEmail;
        /// <summary>
        /// Volatile so that threads see the change once one thread has done the registry read. It
        /// is set in a finally block, so it becomes true even when the read throws, and the read is
        /// then not retried.
        /// </summary>
        public static volatile bool b_initForSkipkey = false;

        // init member
        public bool m_bIsTrustMail;
        /// <summary>
        /// Set and read only through SetForkMailOfGlobalWL and IsForkMailOfGlobalWL.
        /// </summary>
        public bool m_bForkMailOfGlobalWL = false;
        /// <summary>
        /// Holds the indexes of recipients whose directory type is a group, in recipient order; it
        /// is filled only on the first GetNonGroupRecipients call.
        /// </summary>
        public List<int> m_GroupIndexList = new List<int>();
        /// <summary>
        /// Holds the indexes of recipients that are not groups, including those with no directory
        /// type property; it is filled together with m_GroupIndexList.
        /// </summary>
        public List<int> m_NoGroupIndexList = new List<int>();
        /// <summary>
        /// Used as a set of the recipient entries from each group consumed by
        /// GetOnePolicyGroupResult; entries accumulate across calls and the stored value is always
        /// 0.
        /// </summary>
        public Dictionary<string, int> m_PolicyRcpAddressDict = new Dictionary<string, int>();
        /// <summary>
        /// Formats a domain length as eight zero-padded digits; for example, 5 becomes "00000005".
        /// </summary>
        private string m_sDomainListFormatStr = "{0:D8}";

        #endregion

        #region const
        /// <summary>
        /// Left in GetSCL's out parameter when no usable header is found or the conversion fails.
        /// </summary>
        private const int INVALID_SCL_VALUE = -1;
        /// <summary>
        /// Separates policy groups, and also recipients in GetRecipients and GetNonGroupRecipients.
        /// The string and char forms below must stay equal, because strings are built with one form
        /// and parsed with the other.
        /// </summary>
        private const string g_sSepPolicyGroup = ";";
        private const string g_sSepItem = ",";
        private const string g_sSepPolicy = "\t";
        private const char g_cSepPolicyGroup = ';';
        private const char g_cSepItem = ',';
        private const char g_cSepPolicy = '\t';

        // recipienttype
        // 2009/09/30 refine value according to 8017444
        private const string g_sMailUniversalDistributionGroup = "MailUniversalDistributionGroup";
        private const string g_sMailUniversalSecruityGroup = "MailUniversalSecruityGroup" ;
        private const string g_sMailNonUniversalGroup = "MailNonUniversalGroup";
        private const string g_sDynamicDistributionGroup = "DynamicDistributionGroup";
        private const string g_sUserMailbox = "UserMailbox";
        private const string g_sLinkedMailbox = "LinkedMailbox";
        private const string g_sSharedMailbox = "SharedMailbox";
        private const string g_sLegacyMailbox = "LegacyMailbox";
        private const string g_sRoomMailbox = "RoomMailbox";
        private const string g_sEquipmentMailbox = "EquipmentMailbox";
        private const string g_sMailContact = "MailContact";
        private const string g_sMailForestContact = "MailForestContact";
        private const string g_sMailUser = "MailUser";
        private const string g_sSmtp = "Smtp";

        /// <summary>
        /// GetSenderInfo appends this fixed value to every sender address.
        /// </summary>
        private const string g_sTypeInternalSender = "1"; // 1 Internal, 2 External
        /// <summary>
        /// Type code written for recipients that carry a directory recipient type other than
        /// "Smtp"; GetRecipientType also returns it by default.
        /// </summary>
        private const int g_iADRelated = 1;       // active directory
        /// <summary>
        /// Type code written for recipients whose type is "Smtp" or who have no directory type
        /// property at all.
        /// </summary>
        private const int g_iADNonRelated = 2;    // smtp mail
        // 2009/09/30 refine value according to 8017444

        private const string g_sPropRecipientType = "Microsoft.Exchange.Transport.DirectoryData.RecipientType";

        #endregion


        #region constructor
        /// <summary>
        /// Leaves the session null, so connection-address lookups return the loopback address.
        /// </summary>
        public hookE12MailItem(MailItem mail)
        {
            m_MailItem = mail;
            m_SmtpSession = null;
        }

        /// <summary>
        /// The session is used only by GetConnectionIPAddress, to find the sending host's address.
        /// </summary>
        public hookE12MailItem(MailItem mail, SmtpSession session)
        {
            m_MailItem = mail;
            m_SmtpSession = session;
        }
        #endregion

        //
        // Summary:
        //     Gets the IP address of the computer that is running Exchange Server and that
        //     is processing the message.
        //
        // Returns:
        //     The IP address of the computer that is running Exchange Server.
        string hookE12IMailItem.GetConnectionServerIPAddress()
        {
            // Returns a fixed loopback address whatever the message or session.
            return "127.0.0.1";
        }

        // Summary:
        //     Gets the IP address of the computer that sent the message that Exchange Server
        //     is currently processing.
        //
        // Returns:
        //     The IP address of the computer that sent the message.
        string hookE12IMailItem.GetConnectionIPAddress()
        {
            // Without a session there is no remote peer to report, so the loopback address is
            // used.
            if (m_SmtpSession == null)
            {
                utilDebug.LogMsg("m_SmtpSession.127.0.0.1", "hookE12MailItem");
                return "127.0.0.1";
            }
            //modified 2010/12/08
            else if (m_SmtpSession.LastExternalIPAddress != null)
            {
                // This is checked before RemoteEndPoint, so when both are set the last external
                // address is the one returned.
                utilDebug.LogMsg("m_SmtpSession.LastExternalIPAddress:"+ m_SmtpSession.LastExternalIPAddress.ToString(), "hookE12MailItem");
                return m_SmtpSession.LastExternalIPAddress.ToString();
            }
            else if (m_SmtpSession.RemoteEndPoint != null)
            {
                // Used only when no last external address is recorded; it gives the address of the
                // host at the other end of this SMTP connection.
                utilDebug.LogMsg("m_SmtpSession.RemoteEndPoint.Address.ToString():" + m_SmtpSession.RemoteEndPoint.Address.ToString(), "hookE12MailItem");
                return m_SmtpSession.RemoteEndPoint.Address.ToString();
            }
            //Exchange 2010 hub role
            return "127.0.0.1";
        }

        // 2007/10/23 modified, to support split feature of scanmail content scanner.
        // 2009/08/20 Modified, new implemented
        // Summary:
        //     Gets a Stream object to read the native MIME data of the message.
        //
        // Returns:
        //     The Stream object to read the native MIME data from.
        //
        // Remarks:
        //     GetMimeReadStream enables the application to read the MIME stream. The application
        //     can stop reading at any time and either continue reading from the former position
        //     or read the data again from the underlying stream.
        Stream hookE12IMailItem.GetMIMEStream()
        {
            // Reads straight from the wrapped MailItem; nothing is cached in this class.
            return m_MailItem.GetMimeReadStream();
        }

        long hookE12IMailItem.GetMimeStreamLength()
        {
            // Length in bytes of the MIME data as reported by the MailItem, obtained without
            // opening a stream.
            return m_MailItem.MimeStreamLength;
        }

        // Summary:
        //     Replaces the MIME content of the message with the content of the given stream.
        void hookE12IMailItem.SetMIMEStream(Stream newStream)
        {
            // The write stream is disposed at the end of this block, so all copying has to happen
            // inside it.
            using (Stream writeStream = m_MailItem.GetMimeWriteStream())
            {
                // If no write stream is returned, the message is left unchanged and no error is
                // raised.
                if (writeStream != null)
                {
                    // Rewinds the source so the whole new content is copied even if the caller
                    // left it positioned at its end. newStream must therefore be seekable and have
                    // a known Length.
                    newStream.Seek(0, SeekOrigin.Begin);
                    byte[] buffer = new byte[4096];
                    newStream.Position = 0;
                    // Copies in 4096-byte chunks until the source position reaches its length; for
                    // example, a 10000-byte stream is copied as 4096, 4096 and 1808 bytes.
                    while (newStream.Position < newStream.Length)
                    {
                        int read = newStream.Read(buffer, 0, 4096);
                        writeStream.Write(buffer, 0, read);
                    }
                }
            }
        }

        // 2007/08/07 modified, support multiple recipients checking for EICAR test file
        // for: CWSMessageHandler.HandleCWSMessage() in CWSLib.dll
        public string GetRecipients()
        {
            // Joins recipient addresses with ";" in recipient order, with no trailing separator.
            // For example, a@x and b@y give "a@x;b@y", and no recipients give an empty string.
            StringBuilder recipients = new StringBuilder();

            int count = 0;
            int i = 0;
            count = m_MailItem.Recipients.Count;
            if (count > 0)
            {
                // The loop stops one short, so afterwards i indexes the last recipient, which is
                // appended without a separator.
                for (i = 0; i < count - 1; i++)
                {
                    recipients.Append(m_MailItem.Recipients[i].Address);
                    recipients.Append(g_sSepPolicyGroup);
                }

                recipients.Append(m_MailItem.Recipients[i].Address);
            }

            return Convert.ToString(recipients);
        }

        // changed 2009/09/03 according to new TP implementation 
        // in 2003, X-MS-Exchange-Organization-Originator-Return-Path (stmp:xxx@xxxx.xxx) will be shown to TP without proper json config
        // in 2007, X-MS-Exchange-Organization-OriginalEnvelopeRecipients will be shown to TP without proper json config
        // in 2010, X-MS-Exchange-Organization-OriginalEnvelopeRecipients will be shown to TP without proper json config

        // Summary:
        //     Gets the recipient addresses by envelope recipient type, equal to Header attribute
        //     name "Envelope-To","Envelope-CC","Envelope-BCC"
        //
        // Parameters:
        //   strEnvelopeTo:
        //      address and smtp prefix of "To" recipients
        //
        //   strEnvelopeCC 
        //      address and smtp prefix of "CC" recipients
        //
        //   strEnvelopeBCC
        //      address and smtp prefix of "BCC" recipients
        //
        public void GetEnvelopeRecipientByType(out string strEnvelopeTo, out string strEnvelopeCC, out string strEnvelopeBCC)
        {
            // All three strings start empty, so a type with no recipients yields "" rather than
            // null. Each address added is followed by ";"; for example, two To recipients give
            // "a@x;b@y;".
            strEnvelopeTo = "";
            strEnvelopeCC = "";
            strEnvelopeBCC = "";
            utilDebug.LogFuncCallIn("hookE12IMailItem::GetEnvelopeRecipientByType()", "hookE12MailItem.cs");

            // Each recipient goes into at most one list; one whose P2 type is not 1, 2 or 3 is
            // logged and left out of all three.
            foreach (EnvelopeRecipient rcp in m_MailItem.Recipients)
            {
                object value = null;

                // 20070621, PLR 3979423 把各類型的收件人dump出來,以便得出'Envelope-To'的設定
                // modified 2009/09/14, 8017444
                if (rcp.Properties.TryGetValue("Microsoft.Exchange.Transport.RecipientP2Type", out value))
                {
                    // The property value is unboxed directly as int, so it must hold a boxed
                    // Int32.
                    switch ((int)value)
                    {
                        case 1: // To
                            strEnvelopeTo = strEnvelopeTo + rcp.Address.ToString();
                            strEnvelopeTo = strEnvelopeTo + ";";
                            break;

                        case 2: // CC
                            strEnvelopeCC = strEnvelopeCC + rcp.Address.ToString();
                            strEnvelopeCC = strEnvelopeCC + ";";                            
                            break;

                        case 3: // BCC
                            strEnvelopeBCC = strEnvelopeBCC + rcp.Address.ToString();
                            strEnvelopeBCC = strEnvelopeBCC + ";";                            
                            break;

                        default:
                            utilDebug.LogMsg("Process RecipientP2Type: " + (int)value, "hookE12MailItem.cs");
                            break;
                    }
                }
                else
                {
                    // QA case 140770500
                    // for case: outlook adding Sender to distribution list, BCC is missing when the sender is in the same recipient group.
                    // outlook displays strEnvelopeBCC correctly while scanmail logs that BCC is missing.
                    // opinion on this missing BCC problem:
                    // 1. outlook flags smtp group differently from smtp recipients
                    // 2. outlook might prevent adding sender to smtp group
                    strEnvelopeTo = strEnvelopeTo + rcp.Address.ToString();
                    // Recipients without a P2 type property are counted as To recipients.
                    strEnvelopeTo = strEnvelopeTo + ";";

                    utilDebug.LogMsg("cannot get RecipientP2Type", "hookE12MailItem.cs");
                    continue;
                }
            }

            utilDebug.LogMsg("EnvelopeRecipient To: " + strEnvelopeTo, "hookE12MailItem.cs");
            utilDebug.LogMsg("EnvelopeRecipient CC: " + strEnvelopeCC, "hookE12MailItem.cs");
            utilDebug.LogMsg("EnvelopeRecipient BCC: " + strEnvelopeBCC, "hookE12MailItem.cs");

            utilDebug.LogFuncCallOut("hookE12IMailItem::GetEnvelopeRecipientByType()", "hookE12MailItem.cs");
        }     

        // Summary:
        //     Gets the date and time, in Coordinated Universal Time (UTC), when a message
        //     was received on the Exchange organization's Transport service.
        //
        // Returns:
        //     A System.DateTime object that represents the UTC time that a message was received
        //     on the Exchange organization's Transport service.
        public DateTime GetDateTimeReceived()
        {
            // The UTC time at which the transport received the message, as stored on the MailItem.
            return m_MailItem.DateTimeReceived;
        }

        public DateTime GetDateTimeSent()
        {
            // Taken from the message's Date header, whereas GetDateTimeReceived uses the
            // transport's own receive time.
            return m_MailItem.Message.Date;
        }

        public string GetMessageID()
        {
            // When there is no parsed message, an empty string stands in for a missing Message-ID.
            if (m_MailItem.Message != null)
            {
                return m_MailItem.Message.MessageId;
            }
            else
            {
                return "";
            }
        }

        public string GetSubject()
        {
            if (m_MailItem.Message != null)
            {
                // An empty string is returned only when there is no message at all; otherwise the
                // subject object is converted to text.
                return m_MailItem.Message.Subject.ToString();
            }
            else
            {
                return "";
            }
        }

        public bool IsSystemMessage()
        {
            if (m_MailItem.Message != null)
            {
                utilDebug.LogMsg("IsSystemMessage:" + m_MailItem.Message.IsSystemMessage.ToString(), "hookE12MailItem::IsSystemMessage()");
                // Reports the platform's own system-message flag without consulting the
                // SkipScanSystemEmail setting; IsSystemMessageForScan combines the two.
                return m_MailItem.Message.IsSystemMessage;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the message exists, the SkipScanSystemEmail setting is 1 and the
        /// platform flags the message as a system message. Every other combination returns false,
        /// meaning the message is to be scanned.
        /// </summary>
        public bool IsSystemMessageForScan()
        {
            if (m_MailItem.Message != null)
            {
                // The registry is read only on the first call in the process; later calls use the
                // cached static value.
                if (!b_initForSkipkey)
                {
                    utilDebug.LogMsg("b_initForSkipkey:" + b_initForSkipkey.ToString(), "hookE12MailItem::IsSystemMessage()");
                    try
                    {
                        using (RegistryKey keyProduct = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REG_KEY_PRODUCT_CV, false))
                        {
                            // The value is cast to int, so it must be stored as a DWORD. A missing
                            // value reads as 1, which turns skipping on.
                            s_iSkipScanSystemEmail = (int)keyProduct.GetValue("SkipScanSystemEmail", 1);
                        }
                    }
                    finally
                    {
                        b_initForSkipkey = true;
                    }
                }

                // For example, a setting of 0 with a system message returns false, so that message
                // is scanned.
                if (s_iSkipScanSystemEmail == 1 && m_MailItem.Message.IsSystemMessage)
                {
                    utilDebug.LogMsg("SkipScanSystemEmail, IsSystemMessage:" + m_MailItem.Message.IsSystemMessage.ToString(), "hookE12MailItem::IsSystemMessage()");
                    return true;
                }

                utilDebug.LogMsg("ScanSystemEmail, IsSystemMessage:" + m_MailItem.Message.IsSystemMessage.ToString(), "hookE12MailItem::IsSystemMessage()");
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true with the first SCL header's value as an integer when the header exists and
        /// parses. For example, a header of "5" gives true and 5. A value such as "high" makes
        /// Convert throw; the exception is logged, and the method returns false with iSCL left at
        /// -1.
        /// </summary>
        public bool GetSCL(out int iSCL)
        {
            iSCL = INVALID_SCL_VALUE;
            bool ret = false;
            try
            {
                HeaderList header_list = null;

                if (GetMessageHeaderList(out header_list))
                {
                    Header[] h = header_list.FindAll(g_sSCLXHeader);

                    int count = h.Length;
                    if (count > 0)
                    {
                        iSCL = Convert.ToInt32(h[0].Value);
                        ret = true;
                    }
                    else if (count == 0)
                    {
                        // no header found
                        utilDebug.LogMsg("SCL is not present, return -1", "hookE12MailItem::GetSCL()");
                    }

                    // When the header occurs more than once, only the first occurrence is used and
                    // the case is logged; the result is still true.
                    if (count > 1)
                    {
                        //0000395398
                        utilDebug.LogOpFail("GetSCL got more than 1 SCL header, returning the 1st one.", "hookE12MailItem::GetSCL()");
                    }
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "hookE12MailItem::GetSCL()");
            }

            //ret of false can be caused by GetMessageHeaderList
            return ret;
        }

        /// <summary>
        /// Returns false when WriteHeader throws, for example the NullReferenceException it raises
        /// when the root MIME part is missing. When there is no parsed message, nothing is written
        /// and true is still returned.
        /// </summary>
        public bool SetSCL(int iSCL)
        {
            bool ret = true;

            try
            {
                WriteHeader(g_sSCLXHeader, Convert.ToString(iSCL));
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "hookE12MailItem::SetSCL()");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets a header to a single value on the root MIME part. The first existing header of that
        /// name is replaced, the header is appended when none is present, and any further
        /// duplicates are left in place. Does nothing when there is no parsed message and throws
        /// NullReferenceException when there is no root part.
        /// </summary>
        public void WriteHeader(string sHeader, string sValue)
        {
            if (m_MailItem.Message != null)
            {
                if (m_MailItem.Message.MimeDocument.RootPart != null)
                {
                    Header h = Header.Create(sHeader);
                    h.Value = sValue;

                    HeaderList header_list = null;
                    if (GetMessageHeaderList(out header_list))
                    {
                        Header[] hlist = header_list.FindAll(sHeader);

                        int count = hlist.Length;
                        if (count > 0)
                        {
                            // Replacing the old header, rather than removing it and appending a
                            // new one, keeps it at its original position in the list.
                            header_list.ReplaceChild(h, hlist[0]);
                        }
                        else if (count == 0)
                        {
                            //no header found
                            header_list.AppendChild(h);
                        }

                        if (count > 1)
                        {
                            //0000404296
                            utilDebug.LogOpFail("WriteHeader got more than 1 header, setting the 1st one.", "hookE12MailItem::WriteHeader()");
                        }
                    }
                }
                else
                {
                    utilDebug.LogOpFail("root_part is null!", "hookE12MailItem::WriteXHeader()");
                    throw new System.NullReferenceException();
                }
            }
        }        

        // notice: only return true means header exists
        public bool GetHeader(string sHeader)
        {
            // Only reports whether the header is present; its value is not read. Returns false
            // when there is no message and throws when the root part is missing.
            bool ret = false;

            if (m_MailItem.Message != null)
            {
                if (m_MailItem.Message.MimeDocument.RootPart != null)
                {
                    HeaderList header_list = null;

                    if (GetMessageHeaderList(out header_list))
                    {
                        Header[] h = header_list.FindAll(sHeader);

                        if (h.Length > 0)
                        {
                            ret = true;
                        }
                    }
                }
                else
                {
                    utilDebug.LogOpFail("root_part is null!", "hookE12MailItem::GetXHeader()");
                    throw new System.NullReferenceException();
                }
            }

            return ret;
        }

        /// <summary>
        /// Hands out the root part's own header list object, so changes WriteHeader makes through
        /// it apply to the message. Returns false with a null list when there is no message or no
        /// root part.
        /// </summary>
        public bool GetMessageHeaderList(out HeaderList msgHeaderList)
        {
            bool ret = false;
            msgHeaderList = null;

            if (m_MailItem.Message != null)
            {
                MimePart root_part = m_MailItem.Message.MimeDocument.RootPart;

                if (root_part != null)
                {
                    //1. get header list          
                    msgHeaderList = root_part.Headers;
                    ret = true;
                }
                else
                {
                    utilDebug.LogOpFail("Cannot get m_MailItem.Message.MimeDocument.RootPart", "hookE12MailItem::GetMessageHeaderList()");
                }
            }

            return ret;
        }

        public void GetDomains(ref ArrayList Domains)
        {
            Domains.Clear();

            foreach (EnvelopeRecipient recipient in m_MailItem.Recipients)
            {
                Domains.Add(recipient.Address.DomainPart);
            }
        }

        public int GetValidRuleID()
        {
            // The rule ID is kept as a string transport property under this key; SetValidRuleID
            // writes it and this method reads it back.
            string Key = "ValidRuleID";
            object value = null;
            if (m_MailItem.Properties.TryGetValue(Key, out value))
            {
                // The stored value goes through ToString before conversion, so a non-numeric value
                // throws here; a missing property gives 0.
                return Convert.ToInt32(value.ToString());
            }
            return 0;
        }

        public void SetValidRuleID(uint ID)
        {
            string Key = "ValidRuleID";
            object value = Convert.ToString(ID);
            // Removing the key first lets Add succeed when the key already holds a value, so this
            // call overwrites.
            m_MailItem.Properties.Remove(Key);
            m_MailItem.Properties.Add(Key, value);
        }

        public bool GetTransportProperty(string key, out object value)
        {
            bool ret = false;

            try
            {
                // The out value is set by TryGetValue; if the lookup throws instead, the catch
                // sets it to null and false is returned.
                ret = m_MailItem.Properties.TryGetValue(key, out value);
             
            }
            catch (Exception)
            {
                utilDebug.LogMsg(string.Format("Failed to get property {0}", key), "hookE12MailItem::GetTransportProperty()");
                value = null;
            }

            return ret;
        }

        public bool SetTransportProperty(string key, object value)
        {
            bool ret = true;
            //first delete if already have this property.
            if (m_MailItem.Properties.ContainsKey(key)) 
            {
                // Any previous value is removed before the add, so a repeat call replaces it. If
                // the add then fails, the key is left absent and false is returned.
                m_MailItem.Properties.Remove(key);
            }
                try
            {
                m_MailItem.Properties.Add(key, value);
                utilDebug.LogMsg(value.ToString(), "SetTransportProperty" + key.ToString());
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, string.Format("hookE12MailItem::SetTransportProperty(), {0}", value.ToString()));
                ret = false;
            }

            return ret;
        }

        public string GetNonGroupRecipients()
        {
            // Builds "address,type,index" entries for non-group recipients, joined by ";". Type is
            // 1 for directory recipients and 2 for SMTP ones, and index is the recipient's
            // position. For example, a@x as UserMailbox, g@x as MailUniversalDistributionGroup and
            // b@y with no type property give "a@x,1,0;b@y,2,2", group list [1] and non-group list
            // [0, 2]. The first call also fills those lists and m_bHasGroup.
            StringBuilder nrcptbuf = new StringBuilder();

            int count = 0;
            int i = 0;
            count = m_MailItem.Recipients.Count;
            utilDebug.LogMsg(Convert.ToString(count), "GetNonGroupRecipients count");
            if (count > 0)
            {
                //for dc111298 OneEach goes before AllRecipients in normal mailitem
                object value = null;

                // Indexes are positions in m_MailItem.Recipients, so they only point at the same
                // recipients while that list is unchanged.
                for (i = 0; i < count; i++)
                {
                    if (m_MailItem.Recipients[i].Properties.TryGetValue(g_sPropRecipientType, out value))
                    {
                        if (IsGroupRecipientType(value) == false)
                        {
                            nrcptbuf.Append(m_MailItem.Recipients[i].Address);
                            nrcptbuf.Append(g_sSepItem);
                            nrcptbuf.Append(Convert.ToString(GetRecipientType(value)));
                            nrcptbuf.Append(g_sSepItem);
                            nrcptbuf.Append(Convert.ToString(i));

                            // The separator is decided by recipient index, not by the number of
                            // entries written, so it is added after every non-group entry except
                            // one at the last recipient position.
                            if (i != (count - 1))
                            {
                                nrcptbuf.Append(g_sSepPolicyGroup);
                            }

                            if (m_bGroupInfoInit == false)
                            {
                                m_NoGroupIndexList.Add(i);
                            }
                        }
                        else
                        {
                            utilDebug.LogMsg(m_MailItem.Recipients[i].Address.ToString(), "GetNonGroupRecipients add Group recipient");
                            if (m_bGroupInfoInit == false)
                            {
                                m_GroupIndexList.Add(i);
                                m_bHasGroup = true;
                            }
                            // Group recipients are left out of the returned string; they appear
                            // only in m_GroupIndexList.
                            continue;
                        }
                    }
                    else
                    {
                        // A recipient without a directory type property is treated as SMTP, type
                        // 2.
                        nrcptbuf.Append(m_MailItem.Recipients[i].Address);
                        nrcptbuf.Append(g_sSepItem);
                        nrcptbuf.Append(Convert.ToString(g_iADNonRelated));
                        nrcptbuf.Append(g_sSepItem);
                        nrcptbuf.Append(Convert.ToString(i));

                        if (i != (count - 1))
                        {
                            nrcptbuf.Append(g_sSepPolicyGroup);
                        }

                        if (m_bGroupInfoInit == false)
                        {
                            m_NoGroupIndexList.Add(i);
                        }
                        utilDebug.LogMsg("There is no property: Microsoft.Exchange.Transport.DirectoryData.RecipientType", "GetNonGroupRecipients");
                    }
                }
            }
            // Set after the loop, so the lists are filled only once however often this method
            // runs; m_bHasGroup stays false when no group was found.
            m_bGroupInfoInit = true; //added 2010/01/06 for dc145064, mail has not group now
            return Convert.ToString(nrcptbuf);
        }

        private bool IsGroupRecipientType(object RcpType)
        {
            //update
            //Microsoft.Exchange.Transport.Recipient.GetSMTPRecipientTypeDetails() in Mail.Transport\match\Match.cs
            bool ret = false;
            // RcpType must be non-null. Returns true only for the four group type names, compared
            // case-sensitively; for example, "DynamicDistributionGroup" is a group, while
            // "UserMailbox" and "Smtp" are not.
            string strType = RcpType.ToString();

            if (strType.CompareTo(g_sMailUniversalDistributionGroup) == 0
                || strType.CompareTo(g_sMailUniversalSecruityGroup) == 0
                || strType.CompareTo(g_sMailNonUniversalGroup) == 0
                || strType.CompareTo(g_sDynamicDistributionGroup) == 0)
            {
                ret = true;
            }

            return ret;
        }

        private int GetRecipientType(object RcpType)
        {
            string strType = RcpType.ToString();
            // Every name except "Smtp" ends as 1, including names not listed below such as
            // "MailUser", because 1 is also the default; only "Smtp" gives 2.
            int iType = g_iADRelated;

            //update
            //Microsoft.Exchange.Transport.Recipient.GetSMTPRecipientTypeDetails() in Mail.Transport\match\Match.cs
            //note: Currently not all these types will be setted to the MailItem. only "UserMailbox" and "MailUniversalDistributionGroup" are possiable
            if (strType.CompareTo(g_sUserMailbox) == 0
                || strType.CompareTo(g_sLinkedMailbox) == 0
                || strType.CompareTo(g_sSharedMailbox) == 0
                || strType.CompareTo(g_sLegacyMailbox) == 0
                || strType.CompareTo(g_sRoomMailbox) == 0
                || strType.CompareTo(g_sEquipmentMailbox) == 0
                || strType.CompareTo(g_sMailContact) == 0
                || strType.CompareTo(g_sMailForestContact) == 0)
            {
                iType = g_iADRelated;
            }
            else if (strType.CompareTo(g_sSmtp) == 0)
            {
                iType = g_iADNonRelated;
            }

            return iType;
        }

        public bool HasGroupRecipients()
        {
            // Runs the classification lazily, once. Its returned string is discarded; only its
            // effects on the lists and m_bHasGroup are used here.
            if (m_bGroupInfoInit == false)
            {
                GetNonGroupRecipients();
            }

            return m_bHasGroup;
        }

        public void SetIsForkedMail(bool bForked)
        {
            m_bForkedMail = bForked;
        }

        public bool IsForkedMail()
        {
            return m_bForkedMail;
        }

        public void SetPolicyMatchingResult(string sResult,bool bGlobalWhiteList)
        {
            // The input holds groups separated by ";". Each group is made of tab-separated fields,
            // and its first field lists recipient indexes separated by ",". The indexes are
            // replaced by addresses and the other fields are copied. For example, with recipients
            // a@x, b@x and c@y, "0,2\tP1\tR;1\tP2\tR" becomes "a@x,c@y\tP1\tR;b@x\tP2\tR".
            StringBuilder rsltbuf = new StringBuilder();
            string[] mlist = sResult.Split(g_cSepPolicyGroup);
            foreach (string value in mlist)
            {
                // For policy matching, a group is kept only when it has three to five fields; for
                // the global whitelist, every group is kept whatever its field count.
                string[] glist = value.Split(g_cSepPolicy);

                // 2010/02/04 for bug dc156255 only import group which has Rcp idx and one policy
                if ((bGlobalWhiteList) || (2 < glist.Length && 6 > glist.Length))
                {
                    String[] d = glist[0].Split(g_cSepItem);
                    foreach (string s in d)
                    {
                        // Each index must be a valid recipient position; a non-numeric or
                        // out-of-range entry throws, and then nothing is stored.
                        rsltbuf.Append(m_MailItem.Recipients[Convert.ToInt32(s)].Address.ToString());
                        rsltbuf.Append(g_sSepItem);
                    }

                    // Drops the comma after the address just added; each group adds at least one
                    // address, so the buffer is not empty here.
                    if (rsltbuf.Length > 0)
                    {
                        rsltbuf.Remove(rsltbuf.Length - 1, 1);
                    }

                    for (int j = 1; j < glist.Length; j++)
                    {
                        rsltbuf.Append(g_sSepPolicy);
                        rsltbuf.Append(glist[j]);
                    }

                    rsltbuf.Append(g_sSepPolicyGroup);
                }
                else
                {
                    utilDebug.LogMsg("sub item number is wrong", "SetPolicyMatchingResult");
                }
            }

            // Removes the ";" after the final group, so the stored string has separators only
            // between groups; when no group was kept, an empty string is stored.
            if (rsltbuf.Length > 0)
            {
                rsltbuf.Remove(rsltbuf.Length - 1, 1);
            }

         // The global whitelist and policy results go under different property keys, so both can
         // exist on the same message.
         if (bGlobalWhiteList)
            {
                SetTransportProperty(g_sGlobalMatchingResult, Convert.ToString(rsltbuf));
            }
            else
            {
                SetTransportProperty(g_sPolicyMatchingResult, Convert.ToString(rsltbuf));
            }
        }

        public List<int> GetGroupRecipientList()
        {
            // Same lazy classification as HasGroupRecipients; the returned list is the field
            // itself, so callers share it.
            if (m_bGroupInfoInit == false)
            {
                GetNonGroupRecipients();
            }

            return m_GroupIndexList;
        }

        public List<int> GetNoGroupRecipientList()
        {
            // Same lazy classification; the returned list is the field itself, not a copy.
            if (m_bGroupInfoInit == false)
            {
                GetNonGroupRecipients();
            }

            return m_NoGroupIndexList;
        }

        public bool CheckPolicyMatchProperty(bool bGlobalWL, out bool bEmpty)
        {
            // Returns whether the chosen result property exists. bEmpty becomes false only when
            // the property exists with non-empty text; a missing property gives false with bEmpty
            // true.
            bEmpty = true;
            Boolean bExist = false;

            object value = null;
            string szKey = "";

            if (bGlobalWL)
            {
                szKey = g_sGlobalMatchingResult;
            }
            else
            {
                szKey = g_sPolicyMatchingResult;

            }
            utilDebug.LogMsg("check property:" + szKey, "CheckPolicyMatchProperty");
            if (GetTransportProperty(szKey, out value))
            {
                if (value.ToString().Length == 0)
                {
                    utilDebug.LogMsg("property exists but empty.", "CheckPolicyMatchProperty");
                }
                else
                {
                    utilDebug.LogMsg(value.ToString(), "CheckPolicyMatchProperty");
                    bEmpty = false;
                }

                bExist = true;
            }

            return bExist;

        }

        public bool IsNeedForMailSplitting(bool bGlobalWL)
        {
            // Splitting is needed when the result property exists, unless it holds exactly one
            // group whose recipient count equals the message's. For example, with two recipients,
            // "a@x,b@x\tP1" gives false, while "a@x\tP1" and "a@x\tP1;b@x\tP2" give true. A
            // missing property gives false; an existing but empty one gives true.
            bool bNeed = true;
            object value = null;
            if (bGlobalWL)
            {
                bNeed = GetTransportProperty(g_sGlobalMatchingResult, out value);
            }
            else
            {
                bNeed = GetTransportProperty(g_sPolicyMatchingResult, out value);
            }
            if (bNeed)
            {
                string strValue = value.ToString();
                if (strValue.Length != 0)
                {
                    if (strValue.Contains(g_sSepPolicyGroup) == false)
                    {
                        utilDebug.LogMsg("Has One Policy Group", "IsNeedForMailSplitting");
                        // The recipient list ends at the first tab, so a single-group value must
                        // contain one.
                        int i = strValue.IndexOf(g_cSepPolicy);
                        string sRcpts = strValue.Substring(0, i);
                        String[] d = sRcpts.Split(g_cSepItem);
                        // Only the number of entries is compared, not which addresses they are.
                        if (d.Length == m_MailItem.Recipients.Count)
                        {
                            utilDebug.LogMsg("Policy matching result's recipient count is equal to mail's recipient count", "IsNeedForMailSplitting");
                            bNeed = false; //210/10/29 for bug 0812270
                        }
                    }
                }
            }
            else
            {
                 utilDebug.LogMsg("Failed to get match property", "IsNeedForMailSplitting");
            }

            return bNeed;
        }

        public void GetOnePolicyGroupResult(bool bGlobalWL)
        {
            // Consumes one group per call from the end of the result property: the last group
            // becomes m_sPolicyGroup and the rest is written back. For example,
            // "a@x\tP1;b@x,c@y\tP2" yields "b@x,c@y\tP2" and leaves "a@x\tP1"; the next call
            // yields "a@x\tP1" and leaves "". A missing property leaves m_sPolicyGroup unchanged.
            object value = null;
            string szKey = "";
            if (bGlobalWL)
            {
                szKey = g_sGlobalMatchingResult;
            }
            else
            {
                szKey = g_sPolicyMatchingResult;
            }

            if (GetTransportProperty(szKey, out value))
            {
                string sTemp = value.ToString();
                utilDebug.LogMsg(sTemp, "GetOnePolicyGroupResult");
                if (true == sTemp.Contains(g_sSepPolicyGroup))
                {
                    int l = sTemp.LastIndexOf(g_cSepPolicyGroup);
                    m_sPolicyGroup = sTemp.Substring(l + 1);

                    // Remove(l) drops the ";" together with the last group, leaving exactly the
                    // earlier groups.
                    sTemp = sTemp.Remove(l);

                    SetTransportProperty(szKey, sTemp);
                    // The group's recipient entries are also added to m_PolicyRcpAddressDict.
                    GetForkRecipientIndexes(m_sPolicyGroup);
                }
                else
                {
                    m_sPolicyGroup = sTemp;
                    GetForkRecipientIndexes(m_sPolicyGroup);

                    SetTransportProperty(szKey, "");
                }
            }
        }

        private void GetForkRecipientIndexes(string sPolicyGroup)
        {
            try
            {
                // The recipient entries end at the first tab; a group without a tab throws here,
                // the exception is logged, and nothing is added.
                int i = sPolicyGroup.IndexOf(g_cSepPolicy);
                string sRcpts = sPolicyGroup.Substring(0, i);

                String[] d = sRcpts.Split(g_cSepItem);

                foreach (string s in d)
                {
                    // Entries already present are skipped, so a recipient that appears in several
                    // consumed groups is stored once.
                    if (!m_PolicyRcpAddressDict.ContainsKey(s))
                    {
                        m_PolicyRcpAddressDict.Add(s, 0);
                        utilDebug.LogMsg("GetForkRecipientIndexes rcp index", s);
                    }
                }
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "GetForkRecipientIndexes");
            }
        }

        private int FindIndexofRecipients(string Address)
        {
            // Returns the position of the first recipient whose address equals Address ignoring
            // case, or -1 when none matches.
            int count = m_MailItem.Recipients.Count;
            for (int i = 0; i < count; i++)
            {
                if (Address.Equals(m_MailItem.Recipients[i].Address.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        public bool GetPolicyGroup(out string sPolicyGroup)
        {
            // Returns the current group's fields after the first tab, dropping the recipient list;
            // for example, "b@x,c@y\tP2\tR" gives "P2\tR" and true. Returns false with "" when no
            // group has been consumed, or when the text has no tab after its first character.
            bool bOne = false;
            sPolicyGroup = "";
            if (m_sPolicyGroup != null)
            {
                int index = m_sPolicyGroup.IndexOf(g_sSepPolicy);
                if (index > 0)
                {
                    sPolicyGroup = m_sPolicyGroup.Remove(0, index + 1);
                    bOne = true;
                }
            }
            return bOne;
        }

        public string GetSenderInfo()
        {
            return m_MailItem.FromAddress.ToString() + g_sSepItem + g_sTypeInternalSender;
        }

        public string GetFromAddress()
        {
            return m_MailItem.FromAddress.ToString();
        }

        // for QA case 151078400
        public void SetTrustMailFlag(bool bTrustMail)
        {
            // Only stored here; callers set it and read it back through IsTrustMail.
            m_bIsTrustMail = bTrustMail;
        }

        // for QA case 151078400
        public bool IsTrustMail()
        {
            return m_bIsTrustMail;
        }

        public string GetRecipientDomainListStr()
        {
            // Lists each distinct recipient domain once, in first-seen order, each prefixed by its
            // length as eight digits. For example, domains x.com, y.org and x.com give
            // "00000005x.com00000005y.org"; no recipients give "".
            StringBuilder buf = new StringBuilder();
            utilDebug.LogMsg(Convert.ToString(m_MailItem.Recipients.Count), "GetRecipientDomainListStr count");

            int i = 0;
            StringCollection sc = new StringCollection();

            for (i = 0; i < m_MailItem.Recipients.Count; i++)
            {
                // StringCollection.Contains compares case-sensitively, so "X.com" and "x.com"
                // count as two domains.
                if (!sc.Contains(m_MailItem.Recipients[i].Address.DomainPart))
                {
                    sc.Add(m_MailItem.Recipients[i].Address.DomainPart);
                }
            }

            for (i = 0; i < sc.Count; i++)
            {
                // The fixed-width length prefix lets a reader split the string back into domains
                // without any separator.
                buf.Append(string.Format(m_sDomainListFormatStr, sc[i].Length));
                buf.Append(sc[i]);
            }

            return Convert.ToString(buf);

        }

        public bool IsForkMailOfGlobalWL()
        {
            return m_bForkMailOfGlobalWL;
        }

        public void SetForkMailOfGlobalWL(bool bValue)
        {
            m_bForkMailOfGlobalWL = bValue;
        }
    }

    /// <summary>
    /// Exposes ole32's CoCreateInstance for creating COM objects by class ID; the unmanaged-code
    /// permission check is suppressed for calls made through it.
    /// </summary>
    [ComVisible(false)]
    [SuppressUnmanagedCodeSecurity]
    internal sealed class UnsafeNativeMethods
    {
        /// <summary>
        /// PreserveSig false makes a failing HRESULT surface as an exception instead of a return
        /// value, and the requested interface comes back as an object.
        /// </summary>
        [DllImport("ole32.dll", PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.IUnknown)]
        internal extern static Object CoCreateInstance(
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
            [In, MarshalAs(UnmanagedType.IUnknown)] Object pUnkOuter, uint dwClsContext,
            [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid);
    }
}
