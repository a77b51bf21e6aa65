/*
 * Holds the transport scan settings as a process-wide singleton, loaded from the product's
 * CurrentVersion key under HKEY_LOCAL_MACHINE. The private constructor loads the settings with a
 * forced refresh and then starts a utilRegistryMonitor on that key. The monitor's RegChanged
 * callback reloads the settings on the monitor thread. All settings share one ReaderWriterLock:
 * each property getter takes the reader lock and RefreshRegistry takes the writer lock, so a
 * getter never sees a half-finished reload. A setting that is missing or has an unexpected type
 * keeps its previous value, which on the first load is the field initializer.
 */
using System;
using System.Security.Principal;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace AlmeZo.SMEX.Utilities
{
	/// <summary>
	/// Summary description for utilE12TransportScanConfig.
	/// </summary>
	public sealed class utilE12TransportScanConfig: IDisposable
	{
		/// <summary>
		/// Created during static initialization. The constructor logs and swallows its own
		/// exceptions, so Instance is set even when loading or monitoring fails.
		/// </summary>
		public static readonly utilE12TransportScanConfig Instance = new utilE12TransportScanConfig();
		
		// Virus scan methods
		public enum VIRUS_SCAN_METHOD
		{
			VS_CONVENTIONAL_SCAN			= 0,
			VS_SMART_SCAN					= 1,
		}
		
		// Virus scan stamp modes
		public enum VIRUS_SCAN_STAMP_MODE
		{
			/// <summary>
			/// Only VS_STAMP_MODE_VARIANT_VENDOR_VARIANT_VERSION changes what VirusScanStampVersion
			/// returns. The other values are stored and handed back by VirusScanStampMode as they
			/// are.
			/// </summary>
			VS_STAMP_MODE_UNKNOWN			= 0,
			VS_STAMP_MODE_VARIANT_VENDOR_VARIANT_VERSION	= 1,	//(trusted ? smart CRC stamp)
			VS_STAMP_MODE_VARIANT_VENDOR_FIXED_VERSION		= 2,	//(trusted ? smart CRC stamp)
			VS_STAMP_MODE_FIXED_VENDOR_VARIANT_VERSION		= 3,
			VS_STAMP_MODE_FIXED_VENDOR_FIXED_VERSION		= 4,
			VS_STAMP_MODE_INVALID							= 5,
		}
		
		#region Registry keys and values
		private const string REG_KEY_PRODUCT_CV						= "SOFTWARE\\AlmeZo\\ScanMail for Exchange\\CurrentVersion";
		private const string REG_KEY_EXCHANGEIS_VIRUSSCAN			= "SYSTEM\\CurrentControlSet\\Services\\MSExchangeIS\\VirusScan";
		private const string REG_VAL_HOME_DIR						= "HomeDir";
		private const string REG_VAL_DUMP_BETWEEN_TRANSPORT_SCAN	= "SmtpDumpLevel";
		private const string REG_VAL_MAX_SMTP_MSG_SIZE				= "MaxAllowedSmtpMessageSize";
		private const string REG_VAL_OVER_SIZE_SMTP_MSG_ACTION		= "OverSizeSmtpMessageAction";
		private const string REG_VAL_VIRUS_SCAN_STAMP_MODE			= "VirusScanStampMode";
		private const string REG_VAL_IS_SKIP_JOURNAL_REPORT			= "IsSkipJournalReportScanning";
		private const string REG_VAL_VS_VENDOR						= "VirusScanStampVendor";
		private const string REG_VAL_VS_VERSION						= "VirusScanStampVersion";
		private const string REG_VAL_VIRUS_SCAN_METHOD				= "VirusScanMethod";
		private const string REG_VAL_ICRC_SCAN_CREDIT				= "iCRCTrustScanCredit";
		private const string REG_VAL_VS_TRUST_TRANSPORT				= "TransportLevelTrustScan";
		private const string REG_VAL_VS_TRUST_STORE					= "StoreLevelTrustScan";
		private const string REG_VAL_VS_RELOADSTAMP					= "ReloadTransportVSStamp";

		/// <summary>
		/// RefreshRegistry stores whatever integer the registry holds without checking it against
		/// these constants.
		/// </summary>
		public const int OVER_SIZE_SMTP_ACTION_PASS					= 6;
		public const int OVER_SIZE_SMTP_ACTION_DELETE				= 103;
		#endregion

		#region Local variables
		/// <summary>
		/// These defaults apply until the registry supplies a value of the expected type. Each
		/// field is also the fallback passed to the reader on every refresh, so a later bad read
		/// keeps the last good value.
		/// </summary>
		private string	s_sHomeDir						="c:\\program files\\almezo\\smex\\";
		private int		s_iDumpMIMEBetweenTransportScan	= 0;
		/// <summary>
		/// 30 * 1024 * 1024 = 31,457,280. The cast makes the product a long.
		/// </summary>
		private long	s_lMaxMIMEStreamSize			= (long)30*1024*1024;
		private int		s_iOverSizeAction				= OVER_SIZE_SMTP_ACTION_PASS;
		private int		s_iVSVersion					= 1;
		private string	s_sVSVendor						= "ScanMail";
		/// <summary>
		/// 0 is VS_CONVENTIONAL_SCAN. Only 1 (VS_SMART_SCAN) can add the trust credit to the stamp
		/// version.
		/// </summary>
		private int		s_virusScanMethod				= 0;
		/// <summary>
		/// In smart scan with stamp mode 1, VirusScanStampVersion adds this times 100 to
		/// s_iVSVersion. With the defaults, 1 + 2 * 100 = 201.
		/// </summary>
		private int		s_iCRCTrustScanCredit			= 2;
		private int		s_iVSTransportEnabled			= 1;
		private int		s_iVSTrustStore					= 1;
		/// <summary>
		/// The default 1 is VS_STAMP_MODE_VARIANT_VENDOR_VARIANT_VERSION.
		/// </summary>
		private int		s_iVSStampMode					= 1;
		/// <summary>
		/// Read as a flag in which only exactly 1 means true, so a stored 2 counts as false.
		/// </summary>
		private int		s_iVSTrustTransport         	= 0;
		private int		s_iSkipJournalReport			= 1;

		/// <summary>
		/// Assigned by the constructor after the first forced load. Dispose disposes it, which
		/// stops its thread.
		/// </summary>
		private utilRegistryMonitor m_RegistryMonitor;


		/// <summary>
		/// Never replaced after construction. It reads vendor and version back through Instance
		/// whenever it builds a stamp.
		/// </summary>
		private hookXHeaderHelper	s_XHeaderHelper		= new hookXHeaderHelper();
		//
		// synchronization objects
		//
		private System.Threading.ReaderWriterLock m_ReadWriteLock
			= new System.Threading.ReaderWriterLock();
		#endregion

		#region Public Properties
		public hookXHeaderHelper XHeaderHelper
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					return s_XHeaderHelper;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}
		}
		public bool DumpMailBetweenTransportScan
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					// Any nonzero SmtpDumpLevel counts as true.
					return (s_iDumpMIMEBetweenTransportScan==0)?false:true;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}
		}
		
		/// <summary>
		/// Read from MaxAllowedSmtpMessageSize, which may be stored as either a DWORD or a QWORD.
		/// </summary>
		public long MaxMIMEStreamSize
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					return s_lMaxMIMEStreamSize;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}	
		}
		public int DefaultOverSizeMailAction
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					return s_iOverSizeAction;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}	
		}
		public string HomeDir
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					return s_sHomeDir;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}
		}

		public bool TrustTransportScan
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					// Only a stored value of exactly 1 is true, so the default 0 reads as false.
					return (s_iVSTrustTransport == 1);
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}
		}
		public bool TrustStoreScan
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					return (s_iVSTrustStore==1);
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}
		}
		public string VirusScanStampVendor
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					return s_sVSVendor;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}
		}
		/// <summary>
		/// The trust credit times 100 is added only when the scan method is smart scan and the
		/// stamp mode is variant vendor with variant version. For example, version 3 and credit 2
		/// give 3 + 2 * 100 = 203. Every other combination returns the stored version.
		/// hookXHeaderHelper.GetVSValue puts this number into the stamp, and each call writes a
		/// debug log line.
		/// </summary>
		public int VirusScanStampVersion
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					if (s_virusScanMethod == (int)VIRUS_SCAN_METHOD.VS_SMART_SCAN)
					{
						if (s_iVSStampMode == (int)VIRUS_SCAN_STAMP_MODE.VS_STAMP_MODE_VARIANT_VENDOR_VARIANT_VERSION)
						{
							utilDebug.LogMsg(String.Format("virus stamp version({0})", 
												s_iVSVersion + s_iCRCTrustScanCredit*100), REG_VAL_VS_VERSION);
							return s_iVSVersion + s_iCRCTrustScanCredit*100;
						}
						else
						{
							utilDebug.LogMsg(String.Format("virus stamp version({0})", 
												s_iVSVersion), REG_VAL_VS_VERSION);
							return s_iVSVersion;
						}
					}
					else
					{
						utilDebug.LogMsg(String.Format("virus stamp version({0})", 
											s_iVSVersion), REG_VAL_VS_VERSION);
						return s_iVSVersion;
					}
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}
		}
		public int VirusScanStampMode
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					return s_iVSStampMode;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}	
		}
		public bool IsSkipJournalReport
		{
			get
			{
				try
				{
					m_ReadWriteLock.AcquireReaderLock(System.Threading.Timeout.Infinite);
					// True only for a stored value of exactly 1, which is also the default.
					return s_iSkipJournalReport==1;
				}
				finally
				{
					m_ReadWriteLock.ReleaseReaderLock();
				}
			}	
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Runs on the monitor's thread for each change notification. The catch stops a failed
		/// reload from reaching the monitor's thread loop, where an escaping exception would end
		/// monitoring. Passing false means the stamp group reloads only when ReloadTransportVSStamp
		/// is 1.
		/// </summary>
		private void OnRegChanged(object sender, System.EventArgs e)
		{
			try
			{
				RefreshRegistry(false);					
			}
			catch(Exception err)
			{
				utilDebug.LogException(err, "utilE12TransportScanConfig::OnRegChanged()");
			}
		}

		/// <summary>
		/// Only logs. The monitor's thread has already ended, and nothing in this class calls Start
		/// again, so later registry edits are not reloaded.
		/// </summary>
		private void OnRegistryMonitorError(object sender, System.IO.ErrorEventArgs e)
		{
			try
			{				
				utilDebug.LogOpFail("Registry monitor thread has exited unexpectedly.",
					"utilE12TransportScanConfig::OnRegistryMonitorError()");
			}
			catch(Exception err)
			{
				utilDebug.LogException(err, "utilE12TransportScanConfig()");
			}
		}
		
		/// <summary>
		/// Rereads each setting under the writer lock, passing the field's current value as the
		/// fallback. A missing, unreadable or wrong-typed value therefore leaves that setting
		/// unchanged. The vendor, version, scan method and trust credit group is reread only when
		/// bForce is set or ReloadTransportVSStamp equals 1. After that reread, the flag is written
		/// back to 0.
		/// </summary>
		private void RefreshRegistry(bool bForce)
		{
			utilDebug.LogMsg("Refreshing registry...", "utilE12TransportScanConfig::RefreshRegistry()");
			
			// Taken before the try, so the finally only releases a lock that was actually
			// acquired.
			m_ReadWriteLock.AcquireWriterLock(System.Threading.Timeout.Infinite);
			try
			{
				utilDebug.LogMsg("Refreshing setting from registry started...", "utilE12TransportScanConfig::RefreshRegistry()");
				//
				// no need to close these key
				// 
				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, 
					REG_VAL_DUMP_BETWEEN_TRANSPORT_SCAN,
					out s_iDumpMIMEBetweenTransportScan, s_iDumpMIMEBetweenTransportScan);
				 utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_DUMP_BETWEEN_TRANSPORT_SCAN,
					 s_iDumpMIMEBetweenTransportScan.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_HOME_DIR, out s_sHomeDir, s_sHomeDir);
				utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_HOME_DIR, s_sHomeDir),
					"utilE12TransportScanConfig::RefreshRegistry()");

				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_MAX_SMTP_MSG_SIZE,
					out s_lMaxMIMEStreamSize, s_lMaxMIMEStreamSize);
				utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_MAX_SMTP_MSG_SIZE, 
					s_lMaxMIMEStreamSize.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_OVER_SIZE_SMTP_MSG_ACTION,
					out s_iOverSizeAction, s_iOverSizeAction);
				utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_OVER_SIZE_SMTP_MSG_ACTION, 
					s_iOverSizeAction.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

				// The fallback is 0, so a missing or non-DWORD flag never triggers the stamp
				// reload by itself.
				int value_reload = 0;
				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_RELOADSTAMP, 
								out value_reload, 0);
				if (1 == value_reload || bForce)
				{
					ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_VERSION,
						out s_iVSVersion, s_iVSVersion);
					utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_VS_VERSION, 
						s_iVSVersion.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");
								
					ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_VENDOR, out s_sVSVendor, s_sVSVendor);
					utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_VS_VENDOR, s_sVSVendor),
						"utilE12TransportScanConfig::RefreshRegistry()");
				
					ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VIRUS_SCAN_METHOD,
						out s_virusScanMethod, s_virusScanMethod);
					utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_VIRUS_SCAN_METHOD,
						s_virusScanMethod.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

					ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_ICRC_SCAN_CREDIT,
						out s_iCRCTrustScanCredit, s_iCRCTrustScanCredit);
					utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_ICRC_SCAN_CREDIT,
						s_iCRCTrustScanCredit.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");

					// write back value ?
					WriteRegistryToRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_RELOADSTAMP, 0);
				}
				else
				{
					utilDebug.LogMsg("(Skipping Virus stamp and version reload)",
						"utilE12TransportScanConfig::RefreshRegistry()");
				}
				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_TRUST_TRANSPORT, 
								out s_iVSTrustTransport, s_iVSTrustTransport);
				utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_VS_TRUST_TRANSPORT,
						s_iVSTrustTransport.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");
							
				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VS_TRUST_STORE, 
								out s_iVSTrustStore, s_iVSTrustStore);
				utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_VS_TRUST_STORE,
					s_iVSTrustStore.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");
							
				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_VIRUS_SCAN_STAMP_MODE, 
								out s_iVSStampMode, s_iVSStampMode);
				utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_VIRUS_SCAN_STAMP_MODE,
					s_iVSStampMode.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");
					
				ReadRegistryFromRegCV(REG_KEY_PRODUCT_CV, REG_VAL_IS_SKIP_JOURNAL_REPORT,
					out s_iSkipJournalReport, s_iSkipJournalReport);
				utilDebug.LogMsg(String.Format("Value {0}: {1}", REG_VAL_IS_SKIP_JOURNAL_REPORT,
					s_iSkipJournalReport.ToString()), "utilE12TransportScanConfig::RefreshRegistry()");
				utilDebug.LogMsg("Refreshing setting from registry successful.", "utilE12TransportScanConfig::RefreshRegistry()");
			}
			finally
			{
				m_ReadWriteLock.ReleaseWriterLock();
			}
		}
	
		/// <summary>
		/// Loads with bForce true so the stamp group is read at startup whatever the reload flag
		/// says. It then watches value changes under CurrentVersion. Any exception is logged and
		/// swallowed, which can leave defaults, partly loaded values, or no monitor.
		/// </summary>
		private utilE12TransportScanConfig()
		{
			try
			{
				RefreshRegistry(true);
				m_RegistryMonitor = new utilRegistryMonitor(Microsoft.Win32.RegistryHive.LocalMachine,
								REG_KEY_PRODUCT_CV,
								utilRegistryMonitor.RegChangeNotifyFilter.Value);
				// The handlers are attached before Start, so the first notification already has a
				// subscriber.
				m_RegistryMonitor.RegChanged += new EventHandler(OnRegChanged);
				m_RegistryMonitor.Error += new System.IO.ErrorEventHandler(OnRegistryMonitorError);
				m_RegistryMonitor.Start();
			}
			catch(Exception err)
			{
				utilDebug.LogException(err, "utilE12TransportScanConfig()");
			}
		}

		#region Registry access
		/// <summary>
		/// Accepts the value only when GetValue returns a boxed bool. Every other outcome (missing
		/// key, missing value, other type, or an exception, which is logged) yields default_val and
		/// false.
		/// </summary>
		private bool ReadRegistryFromRegCV(string sKey, string sValueName, out bool bValue, bool default_val)
		{
			try
			{
				using(RegistryKey key = Registry.LocalMachine.OpenSubKey(sKey))
				{
					if (null != key)
					{
						object v = key.GetValue(sValueName);
						if (null==v)
						{
							bValue = default_val;
							return false;
						}
						else if (typeof(bool) == v.GetType())
						{
							bValue = (bool)v;
							return true;
						}
						else
						{
							bValue = default_val;
							return false;
						}
					}
					else
					{
						bValue = default_val;
						return false;
					}
				}
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "utilE12TransportScanConfig::ReadRegistryFromRegCV");
				bValue = default_val;
				return false;
			}
		}
		/// <summary>
		/// Opens the key writable and overwrites sValueName with iVal as a DWORD, but only when a
		/// value of that name already exists and reads back as an int. It never creates the value.
		/// It returns false for a missing key, a missing or differently typed value, or a logged
		/// exception.
		/// </summary>
		private bool WriteRegistryToRegCV(string sKey, string sValueName, int iVal)
		{
			try
			{
				using(RegistryKey key = Registry.LocalMachine.OpenSubKey(sKey, true))
				{
					if (null != key)
					{
						object v = key.GetValue(sValueName);
						if (null==v)
						{
							return false;
						}
						else if (typeof(int) == v.GetType())
						{
							key.SetValue(sValueName, iVal, RegistryValueKind.DWord);
							return true;
						}
						else
						{
							return false;
						}
					}
					else
					{
						return false;
					}
				}
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "utilE12TransportScanConfig::WriteRegistryToRegCV");
				return false;
			}
		}
		/// <summary>
		/// The type must match exactly: a REG_DWORD comes back as int and is taken, while a string
		/// such as "1" or a QWORD falls back to default_val. RefreshRegistry ignores the return
		/// value because the fallback already holds the previous value.
		/// </summary>
		private bool ReadRegistryFromRegCV(string sKey, string sValueName, out int iValue, int default_val)
		{
			try
			{
				using(RegistryKey key = Registry.LocalMachine.OpenSubKey(sKey))
				{
					if (null != key)
					{
						object v = key.GetValue(sValueName);
						if (null==v)
						{
							iValue = default_val;
							return false;
						}
						else if (typeof(int) == v.GetType())
						{
							iValue = (int)v;
							return true;
						}
						else
						{
							iValue = default_val;
							return false;
						}
					}
					else
					{
						iValue = default_val;
						return false;
					}
				}
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "utilE12TransportScanConfig::ReadRegistryFromRegCV");
				iValue = default_val;
				return false;
			}
		}
		/// <summary>
		/// Takes either a QWORD (long) or a DWORD (int), widening the DWORD with Convert.ToInt64.
		/// For example, a DWORD of 52428800 yields 52428800L.
		/// </summary>
		private bool ReadRegistryFromRegCV(string sKey, string sValueName, out long lValue, long default_val)
		{
			try
			{
				using(RegistryKey key = Registry.LocalMachine.OpenSubKey(sKey))
				{
					if (null != key)
					{
						object v = key.GetValue(sValueName);
						if (null==v)
						{
							lValue = default_val;
							return false;
						}
						else if ( typeof(long) == v.GetType() || typeof(int) == v.GetType())
						{
							lValue = Convert.ToInt64(v);
							return true;
						}
						else
						{
							lValue = default_val;
							return false;
						}
					}
					else
					{
						lValue = default_val;
						return false;
					}
				}
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "utilE12TransportScanConfig::ReadRegistryFromRegCV");
				lValue = default_val;
				return false;
			}
		}
		/// <summary>
		/// REG_SZ and REG_EXPAND_SZ both come back as string and are taken. A multi-string comes
		/// back as string[] and falls back to default_val.
		/// </summary>
		private bool ReadRegistryFromRegCV(string sKey, string sValueName, out string sValue, string default_val)
		{
			try
			{
				using(RegistryKey key = Registry.LocalMachine.OpenSubKey(sKey))
				{
					if (null != key)
					{
						object v = key.GetValue(sValueName);
						if (null==v)
						{
							sValue = default_val;
							return false;
						}
						else if (typeof(string) == v.GetType())
						{
							sValue = v as string;
							return true;
						}
						else
						{
							sValue = default_val;
							return false;
						}
					}
					else
					{
						sValue = default_val;
						return false;
					}
				}
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "utilE12TransportScanConfig::ReadRegistryFromRegCV");
				sValue = default_val;
				return false;
			}
		}
		#endregion

		#endregion

		#region Startup
		/// <summary>
		/// The body is empty. A call written as Instance.Startup() reads Instance, so the initial
		/// registry load and monitor start have run by the time it returns.
		/// </summary>
		public void Startup()
		{
		}
		#endregion

		#region ~utilE12TransportScanConfig()
		/// <summary>
		/// Runs only when Dispose was never called. It logs that fact and then disposes the
		/// monitor.
		/// </summary>
		~utilE12TransportScanConfig()
		{
			utilDebug.LogOpFail("Finalizer called because Dispose not called",
				"~utilE12TransportScanConfig()");
			Dispose();
		}

		/// <summary>
		/// Disposing the monitor sets its exit event and joins its thread, so no reload callback is
		/// still running once this returns. The m_bDisposed flag makes a second call do nothing.
		/// </summary>
		public void Dispose()
		{
			if ( !m_bDisposed )
			{
				m_RegistryMonitor.Dispose();
				m_bDisposed = true;
				GC.SuppressFinalize(this);
			}
		}

		#endregion

		private bool m_bDisposed = false;
	}
}
