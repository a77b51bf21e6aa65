/*
 * Declares the COM interface, matched by its GUID, for reading and writing a mail message's
 * numbered properties and its content. Properties are exchanged as raw bytes, ANSI or wide
 * strings, DWORDs or bools keyed by a property ID. Content calls take an offset, a length and a
 * caller-supplied buffer pointer, and the slower operations take an IMailMsgNotify callback.
 * Because the interface is IUnknown-based, calls are dispatched by declaration order, so the
 * methods must keep exactly this order.
 */
namespace Interop.MailMsgLib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    [ComImport, Guid("AB95FB40-A34F-11D1-AA8A-00AA006BC80B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeLibType((short)0)]
    public interface IMailMsgProperties
    {
        /// <summary>
        /// The value is passed as a reference to a byte, so callers pass the first element of a
        /// byte array by ref and give the array's full size in cbLength.
        /// </summary>
        void PutProperty([In] uint dwPropID, [In] uint cbLength, [In] ref byte pbValue);
        void GetProperty([In] uint dwPropID, [In] uint cbLength, out uint pcbLength, out byte pbValue);

        void Commit([In] IMailMsgNotify pNotify);

        //			length=4 => (uint or int or bool 以int32來儲存)
        void PutStringA([In] uint dwPropID, [In, MarshalAs(UnmanagedType.LPStr)] string pszValue);
        void GetStringA([In] uint dwPropID, [In] uint cchLength, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pszValue);
        //		2007/02/26 id:0003385636
        void PutStringW([In] uint dwPropID, [In, MarshalAs(UnmanagedType.LPWStr)] string pszValue);
        //2007/08/22 id:0003762835
        void GetStringW([In] uint dwPropID, [In] uint cchLength, IntPtr pbBlock);

        // PLR: 轉型成short int類型XP會當掉
        void PutDWORD([In] uint dwPropID, [In] uint dwValue);
        void GetDWORD([In] uint dwPropID, out uint pdwValue);

        void PutBool([In] uint dwPropID, [In] uint bValue);
        void GetBool([In] uint dwPropID, [Out] out uint pbValue);

        void GetContentSize(out uint pdwSize, [In] IMailMsgNotify pNotify);
        void ReadContent([In] uint dwOffset, [In] uint dwLength, out uint pdwLength, IntPtr pbBlock, [In] IMailMsgNotify pNotify);
        void WriteContent([In] uint dwOffset, [In] uint dwLength, out uint pdwLength, IntPtr pbBlock, [In] IMailMsgNotify pNotify);

        void CopyContentToFile([In] ref _FIO_CONTEXT pFIOCopy, [In] IMailMsgNotify pNotify);


        void CopyContentToFileEx([In] ref _FIO_CONTEXT pFIOCopy, [In] int fDotStuffed, [In] IMailMsgNotify pNotify);

        void ForkForRecipients(out IMailMsgProperties ppNewMessage, out IMailMsgRecipientsAdd ppRecipients);
        void CopyContentToFileAtOffset([In] ref _FIO_CONTEXT pFIOCopy, [In] uint dwOffset, [In] IMailMsgNotify pNotify);
        void RebindAfterFork([In] IMailMsgProperties pOriginalMsg, [In, MarshalAs(UnmanagedType.IUnknown)] object pStoreDriver);
        void SetContentSize([In] uint dwSize, [In] IMailMsgNotify pNotify);

        void MapContent([In] int fWrite, [MarshalAs(UnmanagedType.I4)] [ComConversionLoss] IntPtr ppbContent, [In] ref uint pcContent);
        void UnmapContent([In] ref byte pbContent);
    }
}
