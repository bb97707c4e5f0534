/*
 * Wraps a server-side virtual channel for one session over native calls imported from wfapi.dll,
 * and defines byte-exact structures for the client-to-host module and driver headers.
 * VirtualChannel opens the named channel in its constructor. Callers then use QueryClientData,
 * ReadData, WriteData and PurgeBuffer on the held handle until Dispose closes it, and CloseChannel
 * logs the session off. Logger is a process-wide static sink that VirtualChannel methods write to;
 * it records only when Initialize found the debug marker file, and all its writes share one lock.
 * The header structs nest as VirtualDriverClientToHost holding ModuleClientToHost and
 * VirtualDriverFlow, which holds VirtualDriverFlowUnion, and each converts to and from bytes at
 * fixed offsets.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;
using System.Diagnostics;
using System.Globalization;
namespace MFWCtxServerChannel
{
    /// <summary>
    /// Logger class for ServerSide. This logger is specifically for ServerVC
    /// </summary>
   internal class Logger
    {
        /// <summary>
        /// Null whenever logging is off or closed; every write method checks it under loggerLock,
        /// so a null writer turns all logging into a no-op.
        /// </summary>
        private static StreamWriter fileLog = null;
        /// <summary>
        /// Guards fileLog for the write methods and CloseFileLog; Initialize assigns fileLog
        /// without taking this lock.
        /// </summary>
        private static object loggerLock = new object();
        /// <summary>
        /// Turns logging on only when the marker file exists in the logs folder under the user's
        /// roaming application data. The log name joins domain, user and process id with no
        /// separator before the id: domain DOM, user u1 and pid 4120 give
        /// ServerVC_DOM_u14120_log.txt. Any failure is swallowed, and fileLog is assigned only
        /// after CreateText returns, so a failed later call leaves an earlier writer in place.
        /// </summary>
        public static void Initialize()
        {
            try
            {
                string debugDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string logDir = debugDir + "\\IBM\\Sametime\\logs\\";
                String debugFile;
                debugFile = Path.Combine(logDir, "citrix.debug");

                if (File.Exists(debugFile)) // If citrix.debug file is not present then we will not enable any logging
                {
                    Process proc = Process.GetCurrentProcess();
                    String userName = Environment.UserDomainName + "_" + Environment.UserName;
                    // CreateText overwrites a file of the same name rather than appending to it.
                    fileLog = File.CreateText(Path.Combine(logDir, "ServerVC_" + userName + proc.Id.ToString() + "_log.txt"));
                    // Flushes after every write, so lines already logged are on disk even if the
                    // process ends abruptly.
                    fileLog.AutoFlush = true;
                }
            }
            catch (Exception) // If any exception occurs while creating log, it will be ignored.            
            { }

        }

        /// <summary>
        /// Writes the given string to the log file
        /// </summary>
        /// <param name="str">string we need to log</param>
        public static void WriteLog(string str)
        {
            lock (loggerLock)
            {
                if (fileLog != null)
                {                    
                    fileLog.WriteLine(str);
                }
            }
        }

        /// <summary>
        /// Prefixes a timestamp such as "[14:03:07:125]" and a tab, then WriteLog&lt;T&gt; adds a
        /// space before the text. Taking the lock here and again inside WriteLog&lt;T&gt; works
        /// because a C# lock is re-entrant on the same thread.
        /// </summary>
        public static void WriteLine(string str)
        {
            lock (loggerLock)
            {
                if (fileLog != null)
                {                    
                    WriteLog<string>(System.DateTime.Now.ToString("[HH:mm:ss:fff]\t"), str);
                }
            }
        }


        /// <summary>
        /// Joins the two parts with one space; str2 becomes text through string concatenation, so a
        /// null value adds nothing after the space.
        /// </summary>
        public static void WriteLog<T>(string str1, T str2)
        {
            lock (loggerLock)
            {
                if (fileLog != null)
                {
                    fileLog.WriteLine(str1 + " " + str2);      
                }
            }
        }
                
        /// <summary>
        /// Flushes, closes and drops the writer; later writes are silently ignored until Initialize
        /// runs again.
        /// </summary>
        public static void CloseFileLog()
        {
            lock (loggerLock)
            {
                if (fileLog != null)
                {                    
                    fileLog.Flush();
                    fileLog.Close();            
                    fileLog.Dispose();
                    fileLog = null;
                }
            }
        }
    }
    /// <summary>
    /// Module client to host structure
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ModuleClientToHost 
	{
        /// <summary>
        /// Packed by hand into a 36-byte buffer: ByteCount at 0-1, ModuleCount 2, ModuleType 3,
        /// VersionLowest 4, VersionHighest 5, ModuleName 6-18, HostModuleName 19-27, ModuleDate
        /// 28-29, ModuleTime 30-31 and ModuleSize 32-35.
        /// </summary>
        private ushort ByteCount;
        private byte ModuleCount;
        private byte ModuleType;
        private byte VersionLowest;
        private byte VersionHighest;
        /// <summary>
        /// Fixed buffers keep the name bytes inline in the struct; they are raw bytes, and no
        /// terminator or encoding is applied here.
        /// </summary>
        unsafe private fixed byte ModuleName[13];
        unsafe private fixed byte HostModuleName[9];
        private ushort ModuleDate;
        private ushort ModuleTime;
        private uint ModuleSize;
        
        /// <summary>
        /// Adds every name byte and the listed numeric fields into one unsigned total, which wraps
        /// past uint.MaxValue in the default unchecked context. For example, name bytes summing to
        /// 500, ModuleSize 1000 and zeros elsewhere give 1500. Headers equal under operator ==
        /// always give the same total.
        /// </summary>
        public override int GetHashCode()
        {            
            uint calculated = 0;
            unsafe
            {
                fixed (byte* b1 = ModuleName)
                {
                    for (int x = 0; x < 13; x++)
                    {
                        calculated += b1[x];
                    }
                }

                fixed (byte* b2 = HostModuleName)
                {
                    for (int x = 0; x < 9; x++)
                    {
                        calculated += b2[x];
                    }
                }
            }

            // The byte and ushort fields widen to uint before they are added.
            calculated += ModuleSize + ModuleTime +
                ModuleDate + ByteCount + ModuleType + VersionHighest + VersionLowest;
            return calculated.GetHashCode();
        }

        /// <summary>
        /// Compares the name buffers byte by byte and returns false at the first difference, then
        /// compares every numeric field, including ModuleCount.
        /// </summary>
        public static bool operator ==(ModuleClientToHost left, ModuleClientToHost right)
        {
            unsafe
            {
                for (int x = 0; x < 9; x++)
                {
                    if (left.HostModuleName[x] != right.HostModuleName[x])
                    {
                        return false;
                    }
                }
                for (int x = 0; x < 13; x++)
                {
                    if (left.ModuleName[x] != right.ModuleName[x])
                    {
                        return false;
                    }
                }

            }
            return left.ByteCount == right.ByteCount &&
                left.ModuleType == right.ModuleType &&
                left.ModuleCount == right.ModuleCount &&
                left.ModuleDate == right.ModuleDate &&
                left.ModuleSize == right.ModuleSize &&
                left.ModuleTime == right.ModuleTime &&
                left.VersionHighest == right.VersionHighest &&
                left.VersionLowest == right.VersionLowest;
        }

        public static bool operator !=(ModuleClientToHost left, ModuleClientToHost right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Reads a 36-byte header starting at startIndex and throws ArgumentException when data is
        /// null or shorter than startIndex + 36; for example, startIndex 4 needs at least 40 bytes.
        /// BitConverter reads the multi-byte fields in the machine's byte order.
        /// </summary>
        unsafe public void InitByByteArray(byte[] data, int startIndex)
        {
            if (data == null || data.Length < 36 + startIndex)
                throw new ArgumentException("data");
            ByteCount = BitConverter.ToUInt16(data, 0 + startIndex);
            ModuleCount = data[2 + startIndex];
            ModuleType = data[3 + startIndex];
            VersionLowest = data[4 + startIndex];
            VersionHighest = data[5 + startIndex];
            fixed (byte* b1 = ModuleName)
            {
                for (int x = 0; x < 13; x++)
                {
                    b1[x] = data[6 + x + startIndex];
                }
            }
            fixed (byte* b2 = HostModuleName)
            {
                for (int x = 0; x < 9; x++)
                {
                    b2[x] = data[19 + x + startIndex];
                }
            }
            ModuleDate = BitConverter.ToUInt16(data, 28 + startIndex);
            ModuleTime = BitConverter.ToUInt16(data, 30 + startIndex);
            ModuleSize = BitConverter.ToUInt32(data, 32 + startIndex);
        }
        /// <summary>
        /// Inverse of InitByByteArray with the same offsets and always 36 bytes, so
        /// InitByByteArray(ToByteArray(), 0) yields an equal header.
        /// </summary>
        unsafe public byte[] ToByteArray()
        {
            byte[] data = new byte[36];
            byte[] x;
            x = BitConverter.GetBytes(ByteCount);
            data[0] = x[0];
            data[1] = x[1];
            data[2] = ModuleCount;

            data[3] = ModuleType;
            data[4] = VersionLowest;
            data[5] = VersionHighest;
            fixed (byte* b1 = ModuleName)
            {
                for (int y = 0; y < 13; y++)
                {
                    data[6 + y] = b1[y];
                }
            }
            fixed (byte* b2 = HostModuleName)
            {
                for (int y = 0; y < 9; y++)
                {
                    data[19 + y] = b2[y];
                }
            }
            x = BitConverter.GetBytes(ModuleDate);
            data[28] = x[0];
            data[29] = x[1];
            x = BitConverter.GetBytes(ModuleTime);
            data[30] = x[0];
            data[31] = x[1];
            x = BitConverter.GetBytes(ModuleSize);
            data[32] = x[0];
            data[33] = x[1];
            data[34] = x[2];
            data[35] = x[3];
            return data;
        }
    }

    /// <summary>
    /// Virtual channel class
    /// </summary>
    public sealed class VirtualChannel : IDisposable
    {

        /// <summary>
        /// Size of the unmanaged buffer that ReadData allocates and passes as the read limit, so
        /// one read returns at most this many bytes.
        /// </summary>
        const int MAX_VC_BUFFER_LENGTH = 4996;
        private int m_sessionId;
        private string m_virtualChannelName;
        /// <summary>
        /// Native channel handle; it is IntPtr.Zero once Dispose has closed it.
        /// </summary>
        private IntPtr m_channelHandle; 
        /// <summary>
        /// Opens the channel for sessionId after trimming the name; a null name throws
        /// ArgumentNullException. The trimmed name is copied to unmanaged ANSI memory for the
        /// native call and freed right after, whether or not the open succeeded. A zero handle
        /// throws, with the last Win32 error in the message. Logger.Initialize runs first so that
        /// these steps can be logged.
        /// </summary>
        [SecuritySafeCritical]
        public VirtualChannel(int sessionId,string virtualChannelName )
        {
            Logger.Initialize();
            int errorCode = 0;
            m_sessionId = sessionId;
            if(virtualChannelName == null)
            {
                Logger.WriteLine("virtual channel name is null");
                throw new ArgumentNullException("virtualChannelName");
            }
            else
            {
                Logger.WriteLine("virtual channel name is " + virtualChannelName);
            }
            m_virtualChannelName = virtualChannelName.Trim();
            IntPtr pointer = Marshal.StringToHGlobalAnsi(m_virtualChannelName);
            m_channelHandle = UnsafeNativeMethods.WFVirtualChannelOpen(IntPtr.Zero, sessionId, pointer);            
            if (m_channelHandle == IntPtr.Zero)
            {
                Logger.WriteLine("Channel Handle is null");
                // Read only when the open returned no handle; the check below fails on either a
                // nonzero code or a zero handle.
                errorCode = Marshal.GetLastWin32Error();
                             
            }            
            Marshal.FreeHGlobal(pointer);
            if (errorCode != 0 || m_channelHandle == IntPtr.Zero)
            {
                Logger.WriteLine("Error creating channel");
                ArgumentNullException e = new ArgumentNullException(string.Format(CultureInfo.CurrentCulture, "Failed to open virtual channel, error code {0}", errorCode));
                Logger.WriteLine(e.ToString());
                throw e;                
            }
            Logger.WriteLine("VirtualChannel constructor ended");
        }

        /// <summary>
        /// Runs only when Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~VirtualChannel()
        {
            Dispose();
        }
        /// <summary>
        /// Closes the native handle at most once: the handle is zeroed and m_disposed is set, so
        /// repeated calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed == false && m_channelHandle != IntPtr.Zero)
            {
                UnsafeNativeMethods.WFVirtualChannelClose(m_channelHandle);
                m_channelHandle = IntPtr.Zero;
            }
            m_disposed = true;
            GC.SuppressFinalize(this);
        }
        #region Properties
        /// <summary>
        /// the id of the session passed to the constructor
        /// </summary>
        public int SessionId
        {
            get
            {
                return m_sessionId;
            }
        }
        /// <summary>
        /// the name of the virtual channel passed to the constructor.
        /// </summary>
        public string Name
        {
            // Returns the trimmed name, not the string exactly as it was passed in.
            get
            {
                return m_virtualChannelName;
            }
        }
        #endregion
        #region private variables
        private bool m_disposed = false;
        /// <summary>
        /// Static, so all channels in the process share it; ReadData resets it to 0 after any
        /// successful read.
        /// </summary>
        static int ErrorCount = 0;
        /// <summary>
        /// ReadData returns this in place of data when a read fails with an invalid-handle error,
        /// letting callers tell a dead channel from an empty read.
        /// </summary>
        private String m_invalidHandleMarker = "@&*$";
        #endregion
        /// <summary>
        /// Fetches client data with query type 0. Two unmanaged slots receive the results: ppBuffer
        /// gets a pointer to a buffer allocated on the native side, and pBytes gets its length. On
        /// success the bytes are copied into a managed array and the native buffer is released with
        /// WFFreeMemory. Both slots are freed on every path before the method returns or throws
        /// IOException.
        /// </summary>
        public byte[] QueryClientData()
        {
            Logger.WriteLine("Querying client data");
            IntPtr ppBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(System.IntPtr)));
            IntPtr pBytes = Marshal.AllocHGlobal(4);
            // The number of bytes to copy into the buffer that is passed back
            int bOk = UnsafeNativeMethods.WFVirtualChannelQuery(m_channelHandle, 0 /* client data */, ppBuffer, pBytes);
            // Captured straight after the native call; it is used only in the failure message.
            int errorCode = Marshal.GetLastWin32Error();
            byte[] dataRead = null;           
            if (bOk != 0)
            {
                // get num of bytes that were read
                Logger.WriteLine("Some data queried");
                int bytesRead = Marshal.ReadInt32(pBytes);
                IntPtr dataPtr = Marshal.ReadIntPtr(ppBuffer); 
                dataRead = new byte[bytesRead];
                Marshal.Copy(dataPtr, dataRead, 0, bytesRead);
                // Logs the bytes as UTF-16 text, so bytesRead 10 shows 5 characters, and a
                // trailing odd byte is not shown.
                Logger.WriteLine(Marshal.PtrToStringUni(dataPtr, bytesRead / 2));
                UnsafeNativeMethods.WFFreeMemory(dataPtr);
            }
            
            Marshal.FreeHGlobal(pBytes);
            Marshal.FreeHGlobal(ppBuffer);
            if (bOk != 0)
            {
                Logger.WriteLine("returning queried data");
                return dataRead;
                // return the read bytes
            }
            else
            {
                Logger.WriteLine("returning queried data");
                IOException e = new IOException(string.Format(CultureInfo.CurrentCulture, "Failed to query virtual channel data, error code {0}", errorCode));
                Logger.WriteLine(e.ToString());
                throw e;
            }
        }


        /// <summary>
        /// Reads one message, passing 10000 as the timeout. Returns the bytes as ANSI text on
        /// success, String.Empty on a failure, or m_invalidHandleMarker when the failure is an
        /// invalid handle. It never throws for a failed read, so callers must check the returned
        /// string.
        /// </summary>
        public string ReadData()
        {
            Logger.WriteLine("Reading data from VC");
            
            string dataRead = null;
            IntPtr pBytes = Marshal.AllocHGlobal(4);
            IntPtr buffer = Marshal.AllocHGlobal(MAX_VC_BUFFER_LENGTH);

            int bOk = UnsafeNativeMethods.WFVirtualChannelRead(m_channelHandle, 10000, buffer, MAX_VC_BUFFER_LENGTH , pBytes); // Pass the timeout               
            // GetHRForLastWin32Error gives the HRESULT form, so Win32 error 6 arrives as
            // 0x80070006 and matches the constant below.
            int errorCode = Marshal.GetHRForLastWin32Error();           // Unless _require_ to use the WFVirtualChannelReadEx we will not get the correct error code
            int dataLength =0;
            if (bOk != 0)
            {
                // get num of bytes that were read      
                Logger.WriteLine("Data read");
                dataLength = Marshal.ReadInt32(pBytes);                   
                // Decodes exactly dataLength bytes with the system ANSI code page, so anything
                // past dataLength in the buffer is ignored.
                dataRead = Marshal.PtrToStringAnsi(buffer,dataLength);
                Logger.WriteLine( " data in read data is " + dataRead);
                Logger.WriteLine("data length in read data " + dataLength);
                ErrorCount = 0;    // Reset the ErrorCount
                            
            }
            else
            {
                dataRead = String.Empty;
                if ( errorCode == -2147024890 /* 0x80070006 - Invalid handle */) 
                {
                    dataRead = m_invalidHandleMarker;
                }
                Logger.WriteLine("Data not read bok is " + bOk);
            }
            
            
            // Both unmanaged blocks are freed on success and on failure alike.
            Marshal.FreeHGlobal(pBytes);
            Marshal.FreeHGlobal(buffer);
            Logger.WriteLine("errorCode: in read is " + errorCode);
            return dataRead;
        }
        /// <summary>
        /// Sends bufferLength bytes from caller-owned unmanaged memory, and a zero buffer throws
        /// ArgumentNullException. Returns 0 on success or the Win32 error code on failure; the
        /// count of bytes written is only logged, never returned.
        /// </summary>
        public int WriteData(IntPtr buffer, int bufferLength)
        {
            Logger.WriteLine("Writing data over VC");
            if (buffer == IntPtr.Zero)
            {
                Logger.WriteLine("No buffer found to write");
                throw new ArgumentNullException("buffer");
            }
            IntPtr pBytes = Marshal.AllocHGlobal(4);
            int bOk = UnsafeNativeMethods.WFVirtualChannelWrite(m_channelHandle, buffer, bufferLength, pBytes);
            int errorCode=0;
            if (bOk == 0)
            {
                 errorCode = Marshal.GetLastWin32Error();
            }
            // The written count is read only after a successful write; on failure 0 is logged
            // instead.
            int len=bOk!=0?Marshal.ReadInt32(pBytes):0;            
            Logger.WriteLine(string.Format("dataWritten: int write data {0}",len));            
            Logger.WriteLine(string.Format("errorCode: write data {0}", errorCode));
            Logger.WriteLine(string.Format("bOk: write data {0}", bOk));   
            Marshal.FreeHGlobal(pBytes);
            return errorCode;

        }
        /// <summary>
        /// True discards pending input and false discards pending output; the native return value
        /// is not checked.
        /// </summary>
        public void PurgeBuffer(bool input)
        {
            if (input)
            {
                Logger.WriteLine("Purge input");
                UnsafeNativeMethods.WFVirtualChannelPurgeInput(m_channelHandle);
                    
            }
            else
            { 
                Logger.WriteLine("Purge Output");
                UnsafeNativeMethods.WFVirtualChannelPurgeOutput(m_channelHandle);
            }
        }
        /// <summary>
        /// Closes the log first, so this call and anything after it go unlogged, then logs off this
        /// channel's session on the current server. The channel handle stays open until Dispose.
        /// Returns the native result unchanged.
        /// </summary>
        public int CloseChannel()
        {
            Logger.CloseFileLog();
            return UnsafeNativeMethods.WFLogoffSession(IntPtr.Zero /* current server */, SessionId, 1);
        }

    }

   [StructLayout(LayoutKind.Sequential)]
   internal struct VirtualDriverClientToHost
   {
       /// <summary>
       /// Equals and both operators compare the same three fields, so they always agree with each
       /// other.
       /// </summary>
       public override bool Equals(object obj)
       {
           if (obj == null)
           {
               return false;
           }
           if (obj is VirtualDriverClientToHost)
           {
               VirtualDriverClientToHost temp = (VirtualDriverClientToHost)obj;
               return ChannelMask == temp.ChannelMask && Flow == temp.Flow && Header == temp.Header;
           }
           else
           { 
               return false;
           }
       }
       public override int GetHashCode()
       {
           return ChannelMask.GetHashCode() ^ Flow.GetHashCode() ^ Header.GetHashCode();
       }
       public static bool operator ==(VirtualDriverClientToHost left, VirtualDriverClientToHost right)
       {
           return left.Header == right.Header && left.Flow == right.Flow && left.ChannelMask == right.ChannelMask;
       }
       public static bool operator !=(VirtualDriverClientToHost left, VirtualDriverClientToHost right)
       {
           if (left.Header == right.Header && left.Flow == right.Flow && left.ChannelMask == right.ChannelMask)
           {
               return false;
           }
           return true;
       }
       /// <summary>
       /// Together with ChannelMask and Flow this forms a 48-byte record: the header at 0-35,
       /// ChannelMask at 36-39 and Flow at 40-47.
       /// </summary>
       ModuleClientToHost Header;
       uint ChannelMask;
       VirtualDriverFlow Flow;

       /// <summary>
       /// With startIndex 0 this needs 48 bytes: the header checks for 36, BitConverter throws if
       /// ChannelMask runs past the end, and Flow checks for 48.
       /// </summary>
       public void InitByByteArray(byte[] data, int startIndex)
       {
           Header.InitByByteArray(data, startIndex);
           ChannelMask = BitConverter.ToUInt32(data, 36+startIndex);
           Flow.InitByByteArray(data, 40+startIndex);
       }
       /// <summary>
       /// Copies the three parts into fixed slots; the lengths 36 and 8 match what Header and Flow
       /// always produce.
       /// </summary>
       public byte[] ToByteArray()
       {
           byte [] ret = new byte[48];
           byte[] x;           
           x = Header.ToByteArray();
           for (int i = 0; i < 36; i++)
           {
               ret[i] = x[i];
           }
           x = BitConverter.GetBytes(ChannelMask);
           for (int i = 0; i < 4; i++)
           {
               ret[i+36] = x[i];
           }
           x = Flow.ToByteArray();
           for (int i = 0; i < 8; i++)
           {
               ret[i +40] = x[i];
           }
           return ret;
       }
   }
   [StructLayout(LayoutKind.Sequential)]
   internal struct VirtualDriverFlow
   {
       public override bool Equals(object obj)
       {
           if (obj == null)
           {
               return false;
           }
           if (obj is VirtualDriverFlow)
           {
               VirtualDriverFlow temp = (VirtualDriverFlow)obj;
               return BandwidthQuota == temp.BandwidthQuota && FlowType == temp.FlowType && Flow.Equals(temp.Flow);
           }
           else
           {
               return false;
           }
       }
       public override int GetHashCode()
       {
           return base.GetHashCode();
       }
       public static bool operator ==(VirtualDriverFlow left, VirtualDriverFlow right)
       {
           return left.BandwidthQuota == right.BandwidthQuota && left.Flow == right.Flow && left.FlowType == right.FlowType;
       }
       public static bool operator !=(VirtualDriverFlow left, VirtualDriverFlow right)
       {
           if (left.BandwidthQuota == right.BandwidthQuota && left.Flow == right.Flow && left.FlowType == right.FlowType)
           {
               return false;
           }
           return true;
       }
       /// <summary>
       /// Forms an 8-byte record with BandwidthQuota at 0, FlowType at 1, two padding bytes at 2-3
       /// and the union at 4-7.
       /// </summary>
       byte BandwidthQuota;
       byte FlowType;
       /// <summary>
       /// Padding is stored and written back so that a round trip reproduces the input bytes
       /// exactly.
       /// </summary>
       unsafe private fixed byte Padding[2];
       VirtualDriverFlowUnion Flow;

       /// <summary>
       /// Throws on null data or fewer than startIndex + 8 bytes, which also covers the union's own
       /// length check.
       /// </summary>
       unsafe public void InitByByteArray(byte[] data, int startIndex)
       {
           if (data == null || data.Length < 8+startIndex)
               throw new ArgumentException("data");
           BandwidthQuota = data[0 + startIndex];
           FlowType = data[1 + startIndex];
           fixed (byte* b1 = Padding)
           {
               b1[0] = data[2 + startIndex];
               b1[1] = data[3 + startIndex];
           }           
           Flow.InitByByteArray(data, 4 + startIndex);

       }
       unsafe public byte[] ToByteArray()
       {
           byte[] data = new byte[8];
           data[0] = BandwidthQuota;
           data[1] = FlowType;
           fixed (byte * b1 = Padding)
           {
               data[2] = b1[0];
               data[3] = b1[1];
           }
           byte [] x = Flow.ToByteArray();
           data[4] = x[0];
           data[5] = x[1];
           data[6] = x[2];
           data[7] = x[3];
           return data;
       }
   }
   [StructLayout(LayoutKind.Sequential)]
   internal struct VirtualDriverFlowAck
   {
       public override bool Equals(object obj)
       {
           if (obj == null)
           {
               return false;
           }
           if (obj is VirtualDriverFlowAck)
           {
               VirtualDriverFlowAck temp = (VirtualDriverFlowAck)obj;
               return MaximumWindowSize == temp.MaximumWindowSize && WindowSize == temp.WindowSize;
           }
           else
           {
               return false;
           }
       }
       public override int GetHashCode()
       {
           // Puts MaximumWindowSize in the upper 16 bits and WindowSize in the lower 16, so 4 and
           // 2 give 0x00040002.
           return (MaximumWindowSize.GetHashCode() << 16) | WindowSize.GetHashCode();
       }
       public static bool operator ==(VirtualDriverFlowAck left, VirtualDriverFlowAck right)
       {
           return left.MaximumWindowSize == right.MaximumWindowSize && left.WindowSize == right.WindowSize;
       }
       public static bool operator !=(VirtualDriverFlowAck left, VirtualDriverFlowAck right)
       {
           if (left.MaximumWindowSize == right.MaximumWindowSize && left.WindowSize == right.WindowSize)
           {
               return false;
           }
           return true;
       }

       UInt16 MaximumWindowSize;
       UInt16 WindowSize;
   }
   [StructLayout(LayoutKind.Sequential)]
   internal struct VirtualDriverFlowCdm
   {
       public override bool Equals(object obj)
       {
           if (obj == null)
           {
               return false;
           }
           if (obj is VirtualDriverFlowCdm)
           {
               VirtualDriverFlowCdm temp = (VirtualDriverFlowCdm)obj;
               return MaximumByteCount == temp.MaximumByteCount && MaximumWindowSize == temp.MaximumWindowSize;
           }
           else
           {
               return false;
           }
       }
       public override int GetHashCode()
       {
           // Puts MaximumByteCount in the upper 16 bits and MaximumWindowSize in the lower 16,
           // mirroring the Ack layout.
           return (MaximumByteCount.GetHashCode()<<16) | MaximumWindowSize.GetHashCode();
           
       }
       public static bool operator ==(VirtualDriverFlowCdm left, VirtualDriverFlowCdm right)
       {
           return left.MaximumByteCount == right.MaximumByteCount && left.MaximumWindowSize == right.MaximumWindowSize;
       }
       public static bool operator !=(VirtualDriverFlowCdm left, VirtualDriverFlowCdm right)
       {
           if (left.MaximumWindowSize == right.MaximumWindowSize && left.MaximumByteCount == right.MaximumByteCount)
           {
               return false;
           }
           return true;
       }
       UInt16 MaximumWindowSize;
       UInt16 MaximumByteCount;
   }
   [StructLayout(LayoutKind.Sequential)]
   internal struct VirtualDriverFlowDelay
   {
       public override bool Equals(object obj)
       {
           if (obj == null)
           {
               return false;
           }
           else if (obj is VirtualDriverFlowDelay)
           {
               return DelayTime == ((VirtualDriverFlowDelay)obj).DelayTime;
           }
           else
           {
               return false;
           }
       }
       public override int GetHashCode()
       {
           return DelayTime.GetHashCode();
       }
       public static bool operator ==(VirtualDriverFlowDelay left, VirtualDriverFlowDelay right)
       {
           return left.DelayTime == right.DelayTime;
       }
       public static bool operator !=(VirtualDriverFlowDelay left, VirtualDriverFlowDelay right)
       {
           return !(left.DelayTime == right.DelayTime);
       }
       uint DelayTime;
   }
   [StructLayout(LayoutKind.Explicit)]
   internal struct VirtualDriverFlowUnion
   {
       /// <summary>
       /// DelayTime is a uint covering all 4 shared bytes, so comparing Delay compares the whole
       /// union, whichever view is in use.
       /// </summary>
       public override bool Equals(object obj)
       {
           if (obj == null)
           {
               return false;
           }
           if (obj is VirtualDriverFlowUnion)
           {
               VirtualDriverFlowUnion temp = (VirtualDriverFlowUnion)obj;               
               return Delay.Equals(temp.Delay);
           }
           else
           {
               return false;
           }
       }
       public override int GetHashCode()
       {                
              return Delay.GetHashCode();       
       }
       public static bool operator ==(VirtualDriverFlowUnion left, VirtualDriverFlowUnion right)
       {
           return left.Delay.Equals(right.Delay);
       }
       public static bool operator !=(VirtualDriverFlowUnion left, VirtualDriverFlowUnion right)
       {
           return !(left.Delay.Equals(right.Delay));
       }
       /// <summary>
       /// All four views start at offset 0 and share the same 4 bytes; conversion goes through
       /// Dummy, so an Ack, Delay or Cdm value is carried unchanged.
       /// </summary>
       [FieldOffset(0)]
       VirtualDriverFlowAck Ack;
       [FieldOffset(0)]
       VirtualDriverFlowDelay Delay;
       [FieldOffset(0)]
       VirtualDriverFlowCdm Cdm;
       [FieldOffset(0)]
       uint Dummy;
       /// <summary>
       /// Unlike the other readers, this returns with no change on null or short data instead of
       /// throwing.
       /// </summary>
       public void InitByByteArray(byte[] data, int startIndex)
       {
           if (data == null || data.Length < startIndex + 4)           
               return;
           Dummy = BitConverter.ToUInt32(data, startIndex);
       }
       /// <summary>
       /// Always four bytes, taken from Dummy in the machine's byte order.
       /// </summary>
       public byte[] ToByteArray()
       {
           return BitConverter.GetBytes(Dummy);
       }
   }
   /// <summary>
   /// Every import sets SetLastError, so Marshal.GetLastWin32Error after a call reflects that call;
   /// the channel methods treat a nonzero int return as success.
   /// </summary>
   internal static class UnsafeNativeMethods
   {
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern IntPtr WFVirtualChannelOpen(IntPtr serverHandle,int sessionId, IntPtr virtualChannelName);
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern int WFLogoffSession(IntPtr serverHandle, int sessionId, int bwait);
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern int WFVirtualChannelClose(IntPtr channelHandle);
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern int WFVirtualChannelRead(IntPtr channelHandle,int timeout,IntPtr buffer,int bufferSize, IntPtr bytesRead);
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern int WFVirtualChannelWrite(IntPtr channelHandle, IntPtr buffer, int bufferSize, IntPtr bytesWritten);
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern int WFVirtualChannelPurgeInput(IntPtr channelHandle);
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern int WFVirtualChannelPurgeOutput(IntPtr channelHandle);
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern int WFVirtualChannelQuery(IntPtr channelHandle, int queryType, IntPtr buffer, IntPtr bytesRead);   
        [DllImport("wfapi.dll", SetLastError = true)]
        internal static extern void WFFreeMemory(IntPtr memory);
       
   }
    /// <summary>
    /// Numbered 0 through 9 in declaration order, so each value fits the byte-sized ModuleType
    /// field of ModuleClientToHost.
    /// </summary>
    enum ModuleType
    {
	    UserInterface = 0,
	    UserInterfaceExt =1,
	    WinstationDriver = 2,
	    VirtualDriver  =3,
	    ProtocolDriver= 4,
	    TransportDriver=5,
	    NameResolver = 6,
	    NameEnumerator =7,
	    Scripting = 8,
	    SubDriver =9,
    }
}
