/*
 * Declares the contracts between a transport agent and COM code: a COM-visible invoke interface
 * paired with a completion callback, a COM-imported variant that also takes a 64-bit hook type,
 * and managed interfaces for dumping mail content, deleting or disconnecting a message, and
 * reading or changing a mail item's headers, recipients, transport properties and policy state.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Exchange.Data.Mime;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
	/// <summary>
	/// Values after the first are implicit, so DUMP_AFTER is 1 and DUMP_COMMIT is 2; inserting a
	/// member renumbers every member after it.
	/// </summary>
	public enum DumpPoint : int
	{
		DUMP_BEFORE = 0,
		DUMP_AFTER,
		DUMP_COMMIT,
	};

	/// <summary>
	/// Without ComImport this interface is implemented in .NET and exposed to COM under this Guid;
	/// SuppressUnmanagedCodeSecurity skips the full stack walk for unmanaged code permission on its
	/// calls.
	/// </summary>
	[Guid("085F53B1-7718-42d4-A5CC-AE75AFFB7D93")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[SuppressUnmanagedCodeSecurity]
	public interface hookE12IComInvoke
	{
		void ComAsyncInvoke(hookE12IProxyCallback callback);
	}

	/// <summary>
	/// ComImport marks this interface as implemented by an existing COM object, unlike
	/// hookE12IComInvoke, so it is reached by casting a COM object that answers to this Guid.
	/// </summary>
	[ComImport]
	[Guid("E98CF6D4-9E5E-408e-837C-30D6B1046046")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[SuppressUnmanagedCodeSecurity]
	public interface hookE12IComInvoke2
	{
		void ComAsyncInvokeEx( hookE12IProxyCallback callback, Int64 lHookType );
	}

	[Guid("2BF11037-AB46-4173-AD87-B9A929FD67D5")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface hookE12IProxyCallback
	{
		void AsyncCompletion();
	}

    public interface hookIScanSession
    {
        void DumpMailContent(Stream src, DumpPoint dumpPoint);
    }

	public interface hookE12IMailAction
	{
		void Delete();

		void Disconnect(UInt32 uiSmtpErrorCode,
						string strSmtpEnhancedErrorCode,
						string strSmtpErrorMessage);
	}

	public interface hookE12IMailItem
	{
        string GetConnectionServerIPAddress();

        string GetConnectionIPAddress();

		Stream GetMIMEStream();

		void SetMIMEStream(Stream newStream);

        long GetMimeStreamLength();
        
        string GetRecipients();

		void WriteHeader(string sHeader, string sValue);

		bool GetHeader(string sHeader);

		bool GetMessageHeaderList(out HeaderList msgHeaderList);

		/// <summary>
		/// Domains is passed by ref as an ArrayList, so the callee can add to the caller's list or
		/// replace it with another instance.
		/// </summary>
		void GetDomains(ref ArrayList Domains);

		DateTime GetDateTimeReceived();

        DateTime GetDateTimeSent();

		string GetMessageID();
		
		bool GetSCL(out Int32 iSCL);

		bool SetSCL(Int32 iSCL);

		int GetValidRuleID();

		void SetValidRuleID(UInt32 ID);

		bool GetTransportProperty(String key, out Object value);

		bool SetTransportProperty(String key, Object value);

        string GetNonGroupRecipients();

        bool HasGroupRecipients();

        void SetIsForkedMail(bool bForked);

        bool IsForkedMail();

        void SetPolicyMatchingResult(string sResult, bool bGlobalWhiteList);

        List<Int32>  GetGroupRecipientList();

        bool CheckPolicyMatchProperty(bool bGlobalWL, out bool bEmpty);

        bool IsNeedForMailSplitting(bool bGlobalWL);

        void GetOnePolicyGroupResult(bool bGlobalWL);
        
        bool GetPolicyGroup(out string sPolicyGroup);
        
        String GetSenderInfo();

        void SetTrustMailFlag(bool bTrustMail);

        bool IsTrustMail();

        bool IsSystemMessage();

        bool IsSystemMessageForScan();

        string GetRecipientDomainListStr();
	
        void GetEnvelopeRecipientByType(out string strEnvelopeTo, out string strEnvelopeCC, out string strEnvelopeBCC);

        string GetSubject();

        string GetFromAddress();

        bool IsForkMailOfGlobalWL();

        void SetForkMailOfGlobalWL(bool bValue);
	};
}
