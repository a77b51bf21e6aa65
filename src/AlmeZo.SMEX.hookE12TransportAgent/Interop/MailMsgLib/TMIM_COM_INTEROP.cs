/*
 * Declares managed views of unmanaged COM interfaces and structs for reading and editing a mail
 * message's recipients, recipient properties and SMTP command state. Each interface is
 * IUnknown-based, so its methods map to vtable slots in declaration order, after the three
 * IUnknown slots, and native code is reached by slot position. IMailMsgRecipients inherits
 * IMailMsgRecipientsBase, builds new lists through IMailMsgRecipientsAdd, and walks recipients
 * with a _RECIPIENT_FILTER_CONTEXT passed by reference. ISmtpInCommandContext can register an
 * ISmtpInCallbackSink, whose method receives an ISmtpInCallbackContext.
 */
namespace Interop.MailMsgLib
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Text;

    /// <summary>
    /// The Guid has to equal the native interface ID, because QueryInterface looks the interface up
    /// by that value; a wrong ID makes the cast to this interface fail at run time.
    /// </summary>
    [ComImport, TypeLibType((short) 0), Guid("A2F196C0-A351-11D1-AA8A-00AA006BC80B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMailMsgPropertyManagement
    {
        void AllocPropIDRange([In] ref Guid rguid, uint cCount, out uint pdwStart);
    }

    /// <summary>
    /// Declaration order here is the vtable layout: the twelve base methods come first, then Commit
    /// through GetNextRecipient, so inserting or moving a member shifts every later slot and calls
    /// the wrong native method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("19507FE0-A892-11D1-AA91-00AA006BC80B"), TypeLibType((short) 0)]
    public interface IMailMsgRecipients : IMailMsgRecipientsBase
    {
        /// <summary>
        /// A ComImport interface does not reuse its base interface's slots, so the inherited
        /// methods are redeclared with new to fill the first slots in the same order as
        /// IMailMsgRecipientsBase.
        /// </summary>
        new void Count(out uint pdwCount);

        new void Item(uint dwIndex, uint dwWhichName, uint cchLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszName);

        new void PutProperty(uint dwIndex, uint dwPropID, uint cbLength, [In] ref byte pbValue);

        new void GetProperty(uint dwIndex, uint dwPropID, uint cbLength, out uint pcbLength, out byte pbValue);

        new void PutStringA(uint dwIndex, uint dwPropID, [MarshalAs(UnmanagedType.LPStr)] string pszValue);

        new void GetStringA(uint dwIndex, uint dwPropID, uint cchLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszValue);

        new void PutStringW(uint dwIndex, uint dwPropID, [MarshalAs(UnmanagedType.LPWStr)] string pszValue);

        new void GetStringW(uint dwIndex, uint dwPropID, uint cchLength, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszValue);

        new void PutDWORD(uint dwIndex, uint dwPropID, uint dwValue);

        new void GetDWORD(uint dwIndex, uint dwPropID, out uint pdwValue);

        new void PutBool(uint dwIndex, uint dwPropID, uint dwValue);

        new void GetBool(uint dwIndex, uint dwPropID, out uint pdwValue);

        void Commit(uint dwIndex, IMailMsgNotify pNotify);

        void DomainCount(out uint pdwCount);

        void DomainItem(uint dwIndex, uint cchLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszDomain, out uint pdwRecipientIndex, out uint pdwRecipientCount);

        /// <summary>
        /// The IMailMsgRecipientsAdd returned here is the type WriteList accepts, so a new list can
        /// be filled through AddPrimary or AddSecondary between the two calls.
        /// </summary>
        void AllocNewList(out IMailMsgRecipientsAdd ppNewList);

        void WriteList(IMailMsgRecipientsAdd pNewList);

        void SetNextDomain(uint dwDomainIndex, uint dwNextDomainIndex, uint dwFlags);

        /// <summary>
        /// The struct is passed by ref, so native code fills and updates its fields in place; the
        /// caller keeps the same variable for the later GetNextRecipient and
        /// TerminateRecipientFilterContext calls.
        /// </summary>
        void InitializeRecipientFilterContext([In] ref _RECIPIENT_FILTER_CONTEXT pContext, uint dwStartingDomain, uint dwFilterFlags, uint dwFilterMask);

        void TerminateRecipientFilterContext([In] ref _RECIPIENT_FILTER_CONTEXT pContext);

        void GetNextRecipient([In] ref _RECIPIENT_FILTER_CONTEXT pContext, out uint pdwRecipientIndex);
    }

    [ComImport, Guid("4C28A700-A892-11D1-AA91-00AA006BC80B"), TypeLibType((short) 0), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMailMsgRecipientsAdd
    {
        void AddPrimary(uint dwCount, [In, MarshalAs(UnmanagedType.LPStr)] ref string ppszNames, [In] ref uint pdwPropIDs, out uint pdwIndex, IMailMsgRecipientsBase pFrom, uint dwFrom);

        void AddSecondary(uint dwCount, [In, MarshalAs(UnmanagedType.LPStr)] ref string ppszNames, [In] ref uint pdwPropIDs, out uint pdwIndex, IMailMsgRecipientsBase pFrom, uint dwFrom);
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("D1A97920-A891-11D1-AA91-00AA006BC80B"), ComImport, TypeLibType((short) 0)]
    public interface IMailMsgRecipientsBase
    {
        void Count(out uint pdwCount);

        /// <summary>
        /// The StringBuilder is marshaled as an ANSI buffer and copied back after the call; its
        /// capacity should be at least cchLength characters.
        /// </summary>
        void Item(uint dwIndex, uint dwWhichName, uint cchLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszName);

        /// <summary>
        /// A ref byte marshals as a pointer, so native code reads cbLength bytes starting at the
        /// referenced byte; passing ref buffer[0] of a 16-byte array with cbLength 16 exposes the
        /// whole array.
        /// </summary>
        void PutProperty(uint dwIndex, uint dwPropID, uint cbLength, [In] ref byte pbValue);

        void GetProperty(uint dwIndex, uint dwPropID, uint cbLength, out uint pcbLength, out byte pbValue);

        void PutStringA(uint dwIndex, uint dwPropID, [MarshalAs(UnmanagedType.LPStr)] string pszValue);

        void GetStringA(uint dwIndex, uint dwPropID, uint cchLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszValue);

        void PutStringW(uint dwIndex, uint dwPropID, [MarshalAs(UnmanagedType.LPWStr)] string pszValue);

        void GetStringW(uint dwIndex, uint dwPropID, uint cchLength, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszValue);

        void PutDWORD(uint dwIndex, uint dwPropID, uint dwValue);

        void GetDWORD(uint dwIndex, uint dwPropID, out uint pdwValue);

        void PutBool(uint dwIndex, uint dwPropID, uint dwValue);

        void GetBool(uint dwIndex, uint dwPropID, out uint pdwValue);
    }

    [Guid("5e4fc9da-3e3b-11d3-88f1-00c04fa35b86"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComImport, TypeLibType((short) 0)]
    public interface ISmtpInCallbackContext
    {
        void QueryBlob([MarshalAs(UnmanagedType.I4), ComConversionLoss, Out] IntPtr ppbBlob, out uint pdwSize);

        void QueryBlobSize(out uint pdwSize);

        void SetResponse([MarshalAs(UnmanagedType.LPStr)] string pszResponse, uint dwSize);

        void AppendResponse([MarshalAs(UnmanagedType.LPStr)] string pszResponse, uint dwSize);

        void SetCommandStatus(uint dwCommandStatus);

        void SetSmtpStatusCode(uint dwSmtpStatus);
    }

    [TypeLibType((short) 0), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0012b624-3e3c-11d3-88f1-00c04fa35b86"), ComImport]
    public interface ISmtpInCallbackSink
    {
        /// <summary>
        /// pServer and pSession arrive as plain IUnknown objects, so they have to be cast to a
        /// specific COM interface before any method can be called on them.
        /// </summary>
        void OnSmtpInCallback([MarshalAs(UnmanagedType.IUnknown)] object pServer, [MarshalAs(UnmanagedType.IUnknown)] object pSession, IMailMsgProperties pMsg, ISmtpInCallbackContext pContext);
    }

    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("5F15C533-E90E-11D1-8852-00C04FA35B86"), TypeLibType((short) 0), ComImport]
    public interface ISmtpInCommandContext
    {
        /// <summary>
        /// Each text query has a matching size query, so the size can be read first to set the
        /// StringBuilder capacity before the ANSI text is copied into it.
        /// </summary>
        void QueryCommand([MarshalAs(UnmanagedType.LPStr)] StringBuilder pszCommand, out uint pdwSize);

        void QueryCommandKeyword([MarshalAs(UnmanagedType.LPStr)] StringBuilder pszKeyword, out uint pdwSize);

        void QueryNativeResponse([MarshalAs(UnmanagedType.LPStr)] StringBuilder pszNativeResponse, out uint pdwSize);

        void QueryResponse([MarshalAs(UnmanagedType.LPStr)] StringBuilder pszResponse, out uint pdwSize);

        void QueryCommandSize(out uint pdwSize);

        void QueryCommandKeywordSize(out uint pdwSize);

        void QueryNativeResponseSize(out uint pdwSize);

        void QueryResponseSize(out uint pdwSize);

        void QueryCommandStatus(out uint pdwCommandStatus);

        void QuerySmtpStatusCode(out uint pdwSmtpStatus);

        void QueryProtocolErrorFlag(out int pfProtocolError);

        void SetResponse([MarshalAs(UnmanagedType.LPStr)] string pszResponse, uint dwSize);

        void AppendResponse([MarshalAs(UnmanagedType.LPStr)] string pszResponse, uint dwSize);

        void SetNativeResponse([MarshalAs(UnmanagedType.LPStr)] string pszNativeResponse, uint dwSize);

        void AppendNativeResponse([MarshalAs(UnmanagedType.LPStr)] string pszNativeResponse, uint dwSize);

        void SetCommandStatus(uint dwCommandStatus);

        void SetSmtpStatusCode(uint dwSmtpStatus);

        void SetProtocolErrorFlag(int fProtocolError);

        void NotifyAsyncCompletion(uint hrResult);

        void SetCallback(ISmtpInCallbackSink pICallback);
    }

    /// <summary>
    /// Sequential layout keeps fields in declared order, so the struct lines up with native memory
    /// only while no field is added, removed or reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), TypeLibType((short) 0)]
    public struct _FIO_CONTEXT
    {
        public uint m_dwTempHack;
        public uint m_dwSignature;
        [MarshalAs(UnmanagedType.I4), ComConversionLoss]
        public IntPtr m_hFile;
    }

    /// <summary>
    /// Six uint fields in declared order form a 24-byte block shared with native code, changed by
    /// the calls that take it by ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), TypeLibType((short) 0)]
    public struct _RECIPIENT_FILTER_CONTEXT
    {
        public uint dwCurrentDomain;
        public uint dwCurrentRecipientIndex;
        public uint dwRecipientsLeftInDomain;
        public uint dwNextDomain;
        public uint dwFilterMask;
        public uint dwFilterFlags;
    }
}
