/*
 * Watches one registry key on a background thread through the Win32 change-notification API and
 * raises RegChanged each time it fires. Start creates the thread. The thread opens the key with
 * KEY_NOTIFY, arms an asynchronous notification tied to an AutoResetEvent, and waits on that event
 * together with the exit event. Stop sets the exit event and joins the thread, and Dispose calls
 * Stop before closing that event. If opening or arming fails, it retries every five seconds until
 * exit. An exception escaping the loop is raised through Error and ends the thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO;
using System.Security;
using System.ComponentModel;
using Microsoft.Win32;

namespace AlmeZo.SMEX.Utilities
{
	public class utilRegistryMonitor: IDisposable
	{
		
		//
		// Registry facilities
		// 
		private static readonly IntPtr HKEY_CLASSES_ROOT = new System.IntPtr(-2147483648);
		/// <summary>
		/// These are the Win32 predefined root key handles from 0x80000000 upward, written as
		/// signed ints. For example, HKEY_LOCAL_MACHINE is 0x80000002 = -2147483646.
		/// </summary>
		private static readonly IntPtr HKEY_CURRENT_USER = new System.IntPtr(-2147483647);
		private static readonly IntPtr HKEY_LOCAL_MACHINE = new System.IntPtr(-2147483646);
		private static readonly IntPtr HKEY_USERS = new System.IntPtr(-2147483645);
		private static readonly IntPtr HKEY_PERFORMANCE_DATA = new System.IntPtr(-2147483644);
		private static readonly IntPtr HKEY_CURRENT_CONFIG = new System.IntPtr(-2147483643);
		private static readonly IntPtr HKEY_DYN_DATA = new System.IntPtr(-2147483642);
		
		[DllImport( "advapi32.dll", SetLastError = true )]
		static extern int RegOpenKeyEx( IntPtr hKey, string subKey, uint options, int samDesired, out IntPtr phkResult );
		
		/// <summary>
		/// With fAsynchronous true the call returns at once and signals hEvent on the next matching
		/// change only. The wait loop therefore re-arms it after every signal.
		/// </summary>
		[DllImport( "advapi32.dll", SetLastError = true )]
		static extern int RegNotifyChangeKeyValue( IntPtr hKey, bool bWatchSubtree, RegChangeNotifyFilter dwNotifyFilter, IntPtr hEvent, bool fAsynchronous );
		
		[DllImport( "advapi32.dll", SetLastError = true )]
		static extern int RegCloseKey( IntPtr hKey );
		
		private const int KEY_QUERY_VALUE = 0x00000001;
		private const int KEY_NOTIFY = 0x00000010;
		private const int STANDARD_RIGHTS_READ = 0x00020000;
		
		[Flags]
		public enum RegChangeNotifyFilter
		{
			Key = 1,
			Attribute = 2,
			Value = 4,
			Security = 8,
		}
		
		#region CTOR / DTOR / FINALIZER

		/// <summary>
		/// Does nothing but log if a thread is already running. The exit event is reset first, so a
		/// set left over from an earlier Stop cannot end the new thread at once. Throws once
		/// disposed.
		/// </summary>
		public void Start()
		{
			
			utilDebug.LogFuncCallIn("utilRegistryMonitor::Start", "utilRegistryMonitor::Start"); 
			

			if (m_bIsDisposed)
				throw new ObjectDisposedException(null, "This instance is already disposed");

			if (!IsMonitoring) 
			{
				m_evtExit.Reset();

				if ( m_thread != null )
				{
					utilDebug.LogOpFail("Warning, m_Thread is not null." , "utilRegistryMonitor::Start");
				}

				m_thread = new Thread(new ThreadStart(MonitorThread));
				
				m_thread.Start();
			}
			else
			{
				utilDebug.LogOpFail("Registry monitor thread already started!", "utilRegistryMonitor::Start");
			}
			
			utilDebug.LogFuncCallOut("utilRegistryMonitor::Start", "utilRegistryMonitor::Start");
		}

		public void Stop()
		{
			
			utilDebug.LogFuncCallIn("utilRegistryMonitor::Stop", "utilRegistryMonitor::Stop"); 


			if (m_bIsDisposed)
				throw new ObjectDisposedException(null, "This instance is already disposed");

			// Copies the field because the thread clears m_thread itself when it ends. Join waits
			// until the thread has closed its key and event.
			Thread thread = m_thread;
			if (thread != null)
			{
				m_evtExit.Set();
				thread.Join();
				m_thread = null;
			}
			
			utilDebug.LogFuncCallOut("utilRegistryMonitor::Stop", "utilRegistryMonitor::Stop");
		}
		

		private ManualResetEvent m_evtExit = new ManualResetEvent(false);

		
		/// <summary>
		/// Only records the hive handle, subkey and filter. No thread runs until Start.
		/// </summary>
		public utilRegistryMonitor(RegistryHive registryHive, string subKey, RegChangeNotifyFilter filter )
		{
			InitRegistryKey(registryHive);
			m_Filter = filter;
			m_sSubKey = subKey;
		}

		/// <summary>
		/// An unsupported hive value throws, so a constructed monitor always holds one of the
		/// predefined roots.
		/// </summary>
		void InitRegistryKey(RegistryHive hive)
		{
			switch (hive)
			{
				case RegistryHive.ClassesRoot:
					m_registryHive = HKEY_CLASSES_ROOT;
					break;
				case RegistryHive.CurrentConfig:
					m_registryHive = HKEY_CURRENT_CONFIG;
					break;
				case RegistryHive.CurrentUser:
					m_registryHive = HKEY_CURRENT_USER;
					break;
				case RegistryHive.DynData:
					m_registryHive = HKEY_DYN_DATA;
					break;
				case RegistryHive.LocalMachine:
					m_registryHive = HKEY_LOCAL_MACHINE;
					break;
				case RegistryHive.PerformanceData:
					m_registryHive = HKEY_PERFORMANCE_DATA;
					break;
				case RegistryHive.Users:
					m_registryHive = HKEY_USERS;
					break;
				default:
					throw new InvalidEnumArgumentException("hive", (int)hive, typeof(RegistryHive));
			}
		}

		~utilRegistryMonitor()
		{
			utilDebug.LogOpFail("Finalizer of utilRegistryMonitor called because Dispose not called","~utilRegistryMonitor()");
			Dispose();
		}
		
		/// <summary>
		/// Stop runs before the exit event is closed because the thread still waits on that event.
		/// </summary>
		public void Dispose()
		{
			if (!m_bIsDisposed)
			{
				Stop();
				m_evtExit.Close();
				m_bIsDisposed = true;
				GC.SuppressFinalize(this);
			}
			else			
			{
				utilDebug.LogOpFail("utilRegistryMonitor has already been destructed.", "utilRegistryMonitor::Dispose()");
				
			}
		}

		#endregion //CTOR / DTOR / FINALIZER
		
		#region Protected data

		/// <summary>
		/// The thread clears m_thread when it ends, including after an error, so this turns false
		/// and Start can create a new thread.
		/// </summary>
		public bool IsMonitoring { get { return !(m_thread == null); } }		
		
		#region Private Data Members

		private EventHandler RegChangedEvent;

		public event EventHandler RegChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { RegChangedEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { RegChangedEvent -= value; }
		}


		/// <summary>
		/// Copies the delegate so that a handler removed concurrently cannot null it between the
		/// check and the call. Handlers run on the monitor thread with null EventArgs.
		/// </summary>
		protected void OnRegChanged()
		{
			EventHandler regChangedEvent;
			
			if ( (regChangedEvent = RegChangedEvent) != null )
			{
				regChangedEvent(this, null);
			}
		}
		
		ErrorEventHandler ErrorEvent;

		public event ErrorEventHandler Error
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { ErrorEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { ErrorEvent -= value; }
		}

		/// <summary>
		/// Uses the same copy-then-invoke pattern as OnRegChanged, wrapping the exception that
		/// ended the thread.
		/// </summary>
		protected void OnError(Exception e)
		{
			ErrorEventHandler error = ErrorEvent;
			if (error != null)
			{
				error(this, new ErrorEventArgs(e));
			}
		}

		private bool		m_bIsDisposed		= false;
		
		private IntPtr		m_registryHive;
		private string		m_sSubKey;
		
		private RegChangeNotifyFilter	m_Filter;

		private Thread		m_thread = null;
		#endregion
			
	
		//a thread function:  it sits on a registry wait and when it releases, it signals a .net event.
		private void MonitorThread()
		{
			
			utilDebug.LogFuncCallIn("Registry monitor thread starts", "utilRegistryMonitor::MonitorThread");
			// Handler exceptions also land in this catch, so one failing RegChanged subscriber
			// ends monitoring.
			try
			{
				ThreadLoop();
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "utilRegistryMonitor::MonitorThread");
				OnError(e);
			}
			m_thread = null;
			
			utilDebug.LogFuncCallOut("Registry monitor thread ends", "utilRegistryMonitor::MonitorThread");
		}


		/// <summary>
		/// The outer loop opens the key and arms the notification. The inner loop waits and
		/// re-arms. When re-arming fails, the inner loop exits, and the outer loop closes and
		/// reopens the key. WaitAny returns the lowest signaled index, so a pending change at index
		/// 0 is handled before the exit event at index 1.
		/// </summary>
		private void ThreadLoop()
		{
			IntPtr key = IntPtr.Zero;
			AutoResetEvent evt = null;

			try 
			{
				int retryInterval = 5000;
				
				//
				// create an auto reset event synchronization object
				// create array of wait handles for the auto reset event and the exit event
				//
				
				evt = new AutoResetEvent ( false );
				
				WaitHandle[] waitHandles      = new WaitHandle[2];
				waitHandles[0]                = evt;
				waitHandles[1]                = m_evtExit;

				bool bKeepThreadLoop = true;

				while (bKeepThreadLoop)
				{
					
					// close the previous opened key
					if ( IntPtr.Zero != key )
					{
						// The handle from the previous pass is closed before reopening, so only
						// one key handle is held at a time.
						utilDebug.LogMsg("Close previous key.", "utilRegistryMonitor::ThreadLoop");
						
						RegCloseKey( key );
						key = IntPtr.Zero;
					}
					
					utilDebug.LogMsg("Trying opening key: "+m_sSubKey, "utilRegistryMonitor::ThreadLoop");

					// open the specified registry key
					int iRes = RegOpenKeyEx( m_registryHive, m_sSubKey, 0/*options*/, KEY_NOTIFY/*desired access*/, out key );
					if ( 0 != iRes )
					{
						utilDebug.LogOpFail("cannot open registry, lasterror: "+iRes,
											"utilRegistryMonitor::ThreadLoop()");
						
						// Waiting on the exit event for five seconds doubles as the retry delay. A
						// true result means Stop was called, so the loop ends instead of retrying.
						if ( true == m_evtExit.WaitOne(retryInterval, false) )
						{
							//wait for signal caused by exit
							break;
						}
						continue;
					}
					
					utilDebug.LogMsg("Registry key open success.", "utilRegistryMonitor::ThreadLoop");
					
					// request change notification
					iRes = RegNotifyChangeKeyValue( key,true,m_Filter,evt.Handle, true/*async*/ );
												
					// The notification was requested with bWatchSubtree true, so changes in
					// subkeys also signal.
					if ( 0 != iRes )
					{
						utilDebug.LogOpFail("RegNotifyChangeKeyValue error, lasterr:"+iRes,
											"utilRegistryMonitor::ThreadLoop()");
						
						if ( true == m_evtExit.WaitOne(retryInterval, false) )
						{
							break;
						}
						continue;
					}

					bool bStayInThisThreadLoop = true;
					
					// enter wait loop
					while ( true == bStayInThisThreadLoop )
					{
						// wait for changes or exit event
						int whichevt = WaitHandle.WaitAny( waitHandles );
						
						if (0 == whichevt)
						{
							// raise event
							utilDebug.LogMsg("Registry changes.", "utilRegistryMonitor::ThreadLoop");
							// Handlers run synchronously before the notification is re-armed.
							OnRegChanged();
							
							iRes = RegNotifyChangeKeyValue( key,true,m_Filter,evt.Handle, true/*async*/ );
														
							if ( 0 != iRes )
							{
								utilDebug.LogOpFail("RegNotifyChangeKeyValue error, lasterr:"+iRes,
											"utilRegistryMonitor::ThreadLoop()");
								// Leaving only the inner loop makes the outer loop close the
								// handle and open the key again.
								bStayInThisThreadLoop = false;
							}

						}							
						
						//Exit event
						else if (1 == whichevt)
						{
							utilDebug.LogMsg("Exit event signaled.", "utilRegistryMonitor::ThreadLoop");
							bStayInThisThreadLoop = false;
							bKeepThreadLoop       = false;
						}
					} //while
				} //while
			} //try
			finally 
			{
				// Runs on every exit path, including exceptions, so the native handle and the
				// event are always released.
				if ( IntPtr.Zero != key )
				{
					RegCloseKey( key );
				}
				if ( null != evt )
				{
					evt.Close();
				}
			}
		}
		
		#endregion //Private methods
	}	
}
