/*
 * Reads, without writing, a ring buffer of recent server log entries that another process keeps in
 * a named shared-memory section guarded by a named global mutex. Open attaches to that mutex and
 * maps the section read-only. The readers copy the mapped TQueue into managed memory with
 * Marshal.PtrToStructure and walk it from the newest entry backwards. Lock and Unlock wrap the
 * shared mutex; the readers do not take it themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TORVINIA.MailCarrier.AuxLib
{
	public class RtLog
	{
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode) ]
		private struct TQueue 
		{
			public int _count;
			public int _front;
			public int _rear;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
			public TRtLogItem[] _items;
		}
		
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode) ]
		private struct TRtLogItem
		{
			public ushort			_type;
			/// <summary>
			/// Stored as an OLE Automation date and converted with DateTime.FromOADate.
			/// </summary>
			public double			_time;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 257)]
			public string			_message;
		}
	
		public struct RtLogItem
		{
			public EnumServerType	ServerType;
			public DateTime	Date;
			public string	Message;
		}
	
		public struct RtLogPos
		{
			public int _pos;
			public int _count;
		}
		
		public enum EnumServerType 
		{
			ALL = 0, 
			SMTPS = 1, 
			SMTPR = 2, 
			POP3 = 3, 
			IMAP = 4
		};

		private const int MAX_LOGMSG = 256;
		private const int MAX_LOGITEM = 512;
		
		private Mutex	_mutex;
		private TQueue	_queue;
		
		private const int FILE_MAP_READ = 0x0004;

		[DllImport("Kernel32.dll", CharSet=CharSet.Auto)]
		private static extern IntPtr OpenFileMapping(int dwDesiredAccess, bool bInheritHandle, StringBuilder lpName);

		[DllImport("Kernel32.dll")]
		private static extern IntPtr MapViewOfFile(IntPtr hFileMapping, int dwDesiredAccess, 
			int dwFileOffsetHigh, int dwFileOffsetLow, int dwNumberOfBytesToMap);
		
		[DllImport("Kernel32.dll")]
		private static extern bool UnmapViewOfFile(IntPtr map);
		
		[DllImport("kernel32.dll")]
		private static extern bool CloseHandle(IntPtr hObject);
		
		private IntPtr _hMap = IntPtr.Zero;
		private IntPtr _pMap = IntPtr.Zero;

		public RtLog()
		{}
		
		/// <summary>
		/// Succeeds only when the mutex already existed, so another process has created it, and the
		/// mapping opens. If this call creates the mutex, it returns false without mapping
		/// anything.
		/// </summary>
		public bool Open()
		{
			bool retVal = false;
			
			bool createNew;
			_mutex = new Mutex(false, @"Global\Diamond7RtLog_Mutex", out createNew);
			
			if (createNew == false)
			{
				StringBuilder name = new StringBuilder(@"Global\Diamond7RtLog_SharedMem");
				_hMap = OpenFileMapping(FILE_MAP_READ, false, name);
				if (_hMap != IntPtr.Zero)
				{
					IntPtr map = MapViewOfFile(_hMap, FILE_MAP_READ, 0, 0, Marshal.SizeOf(typeof(TQueue)));
					_pMap = map;
					_queue = (TQueue)Marshal.PtrToStructure(map, typeof(TQueue));
                    retVal = true;					
				}
			}
			
			return retVal;
		}
		
		public void Close()
		{
            if (_hMap != IntPtr.Zero) {
                if (_pMap != IntPtr.Zero)
                    UnmapViewOfFile(_pMap);
                CloseHandle(_hMap);
            }
		}
		
		public void Lock()
		{
			_mutex.WaitOne();
		}
		
		public void Unlock()
		{
			_mutex.ReleaseMutex();
		}
		
		/// <summary>
		/// Refreshes the snapshot from the mapped view and returns the newest item. logPos._count
		/// is then the number of older items that GetNextLogItem may still return.
		/// </summary>
		public bool GetFirstLogItem(ref RtLogPos logPos, ref RtLogItem item)
		{
			if (_pMap != IntPtr.Zero)
				_queue = (TQueue)Marshal.PtrToStructure(_pMap, typeof(TQueue));
			if (_queue._rear != -1)
			{
				logPos._pos = _queue._rear;
				logPos._count = _queue._count - 1;
			
				TRtLogItem	rtItem = _queue._items[logPos._pos];
				item.ServerType = (EnumServerType)rtItem._type;
				item.Date = DateTime.FromOADate(rtItem._time);
				item.Message = rtItem._message;
				
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Walks backwards over the snapshot taken by GetFirstLogItem, wrapping from 0 to 511.
		/// Example: _rear 1 and _count 4 give positions 1, then 0, 511 and 510, then false.
		/// </summary>
		public bool GetNextLogItem(ref RtLogPos logPos, ref RtLogItem item)
		{
			if (logPos._count <= 0)
				return false;

			logPos._pos--;
			if (logPos._pos < 0)
				logPos._pos = MAX_LOGITEM - 1;

			TRtLogItem	rtItem = _queue._items[logPos._pos];
			item.ServerType = (EnumServerType)rtItem._type;
			item.Date = DateTime.FromOADate(rtItem._time);
			item.Message = rtItem._message;

			logPos._count--;
				
			return true;
		}
		
	}
}
