/*
 * Wraps a COM object, created in-process from a caller-supplied CLSID, that scans mail for the
 * transport agent. Each call bundles the async context, mail item, mail action and scan session
 * into a hookE12InteropContext and hands it to the COM server's ComAsyncInvokeEx. For hook type 0,
 * InvokeEx then reads two policy-matching result strings back from that context and stores them on
 * the mail item. Dispose releases the COM reference once; the finalizer logs a missed Dispose and
 * releases it as a fallback.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Transport;
using System.Text;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    [ComVisible(false)]
    public sealed class hookE12ComProxy : IDisposable
    {
        /// <summary>
        /// Interface ID requested from CoCreateInstance, so the returned object can be cast to
        /// hookE12IComInvoke2.
        /// </summary>
        static Guid s_GuidhookE12IComInvoke2 = new Guid("E98CF6D4-9E5E-408e-837C-30D6B1046046");
        #region "Member Variable"
        /// <summary>
        /// Set only by Dispose; once true, Invoke and InvokeEx throw ObjectDisposedException and
        /// later Dispose calls do nothing.
        /// </summary>
        private bool m_bIsDisposed = false;
        /// <summary>
        /// COM reference owned by this proxy; stays null if creation failed and is cleared by
        /// Dispose.
        /// </summary>
        private hookE12IComInvoke2 m_hookIComInvoke2 = null;

        #endregion

        #region "Constructor/Destructor"
        public hookE12ComProxy(Guid clsid)
        {
            // CreateComObject logs and swallows creation errors, so the constructor does not throw
            // and the field may be null.
            m_hookIComInvoke2 = CreateComObject(clsid);
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~hookE12ComProxy()
        {
            AlmeZo.SMEX.Utilities.utilDebug.LogOpFail("Finalizer called because Dispose is not called",
                "hookE12ComProxy::~hookE12ComProxy");
            Dispose();
        }
        #endregion

        #region "Static Method"

        private static hookE12IComInvoke2 CreateComObject(Guid clsid)
        {
            // Any exception from creation or from the cast is logged, and null is returned instead
            // of throwing.
            try
            {
                return (hookE12IComInvoke2)(UnsafeNativeMethods.CoCreateInstance(
                    clsid,
                    null,
                    1, /*CLSCTX_INPROC_SERVER */
                    s_GuidhookE12IComInvoke2));
            }
            catch (Exception e)
            {
                AlmeZo.SMEX.Utilities.utilDebug.LogException(e,
                    "hookE12ComProxy::CreateComObject()");
                return null;
            }
        }

        private static void Release(hookE12IComInvoke2 comObject)
        {
            if (comObject != null)
            {
                // Decrements the runtime callable wrapper's reference count so the COM server can
                // release the object.
                Marshal.ReleaseComObject(comObject);
                comObject = null;
            }
        }

        #endregion

        #region "Method"
        public void Invoke(AgentAsyncContext asyncContext,
            hookE12IMailItem mailItem,
            hookE12IMailAction mailAction,
            hookIScanSession session
            )
        {
            if (m_bIsDisposed)
            {
                throw new ObjectDisposedException("ComProxy");
            }

            // Invoke always passes hook type 0 to the server but, unlike InvokeEx, never reads
            // results back from the context.
            hookE12InteropContext context = new hookE12InteropContext(asyncContext,
                mailItem,
                mailAction,
                session);
            //Call Com server
            m_hookIComInvoke2.ComAsyncInvokeEx(context, 0);
        }

        public void InvokeEx(AgentAsyncContext asyncContext,
            hookE12IMailItem mailItem,
            hookE12IMailAction mailAction,
            hookIScanSession session,
            long lHookType
            )
        {
            if (m_bIsDisposed)
            {
                throw new ObjectDisposedException("ComProxy");
            }

            hookE12InteropContext context = new hookE12InteropContext(asyncContext,
                mailItem,
                mailAction,
                session);
            //Call Com server
            m_hookIComInvoke2.ComAsyncInvokeEx(context, lHookType);
            //log the special account and global whitelist tag.
            if (lHookType == 0)
            {
                // The results are read only after the COM call has filled the context, and each
                // read has its own try block so a failure in the first still lets the second run.
                try
                {
                    string strBlock = null;
                    StringBuilder sb = new StringBuilder();
                    context._GetStringW((uint)hookE12InteropContext._ContentFilterProperties.SMEX_POLICY_MATCHING_RESULT, 4096, sb);
                    strBlock = sb.ToString();
                    AlmeZo.SMEX.Utilities.utilDebug.LogMsg("InvokeEx", strBlock);
                    // The false flag marks the special-account result; the global whitelist result
                    // below passes true.
                    mailItem.SetPolicyMatchingResult(strBlock, false);
                }
                catch (System.SystemException)
                {
                    // Any SystemException from reading or storing the result is treated as no
                    // match and only logged.
                    AlmeZo.SMEX.Utilities.utilDebug.LogMsg("Mail does not match special account policy", "InvokeEx");
                }

                try
                {
                    string strBlock = null;
                    StringBuilder sb = new StringBuilder();
                    context._GetStringW((uint)hookE12InteropContext._ContentFilterProperties.SMEX_GLOBAL_POLICY_MATCHING_RESULT, 4096, sb);
                    strBlock = sb.ToString();
                    AlmeZo.SMEX.Utilities.utilDebug.LogMsg("InvokeEx", strBlock);
                    mailItem.SetPolicyMatchingResult(strBlock, true);
                }
                catch (System.SystemException)
                {
                    AlmeZo.SMEX.Utilities.utilDebug.LogMsg("Mail does not match global white list", "InvokeEx");
                }
                
            }
        }

        /// <summary>
        /// Dispose this resource
        /// </summary>
        public void Dispose()
        {
            if (!m_bIsDisposed)
            {
                Release(m_hookIComInvoke2);
                m_hookIComInvoke2 = null;
                m_bIsDisposed = true;
                // Keeps the finalizer from running and releasing the reference a second time.
                GC.SuppressFinalize(this);
            }
        }

        [ComVisible(false)]
        public delegate void AsyncCompletionCallback();
        #endregion
    }
}
