/*
 * Declares the COM callback interface through which an asynchronous mail-message operation reports
 * its HRESULT result to the caller.
 */
namespace Interop.MailMsgLib
{
    using System;
    using System.Runtime.InteropServices;

    [ComImport, Guid("0F7C3C30-A8AD-11D1-AA91-00AA006BC80B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeLibType((short)0)]
    public interface IMailMsgNotify
    {
        void Notify([In] uint hrRes);
    }
}
