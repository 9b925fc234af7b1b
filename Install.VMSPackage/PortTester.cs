/*
 * Checks whether a TCP port is in use on the local machine by asking the IP Helper API for the
 * IPv4 TCP table, which includes owning process IDs. GetTcpTable calls GetExtendedTcpTable twice:
 * first to learn the buffer size, then to fill an unmanaged buffer. It copies each row into a
 * managed array and frees the buffer. IsPortTaken scans those rows for a matching local port and
 * reports the process that owns it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Install.VMSPackage
{
    /// <summary>
    /// This class  can be used to get the current TCP network connections ports on the local machine.
    /// </summary>
    internal class PortTester
    {
        #region PInvoke Signatures

        /// <summary>
        /// Returns 0 on success; when given a null or too-small buffer it writes the needed size
        /// into dwOutBufLen, which the first call in GetTcpTable relies on.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion,
            TCP_TABLE_CLASS tblClass, uint reserved = 0);
     

        #endregion

        #region IPHelper Structures

        /// <summary>
        /// Sequential layout matches the native row of six 4-byte fields (24 bytes), so
        /// Marshal.SizeOf gives the stride used to walk the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPROW_OWNER_PID
        {
            public uint state;
            public uint localAddr;
            /// <summary>
            /// The native port field is 4 bytes, but only the first two hold the port, in network
            /// byte order.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] localPort;
            public uint remoteAddr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] remotePort;
            public uint owningPid;

            public uint ProcessId
            {
                get { return owningPid; }
            }
            public IPAddress LocalAddress
            {
                // The stored address is already in network byte order, which is what the
                // IPAddress(long) constructor expects, so no swap is done.
                get { return new IPAddress(localAddr); }
            }
            public ushort LocalPort
            {
                get
                {
                    // Swaps the first two bytes so BitConverter on a little-endian machine reads
                    // the network-order port correctly: port 8080 is stored as 0x1F, 0x90, and the
                    // swapped array 0x90, 0x1F reads as 0x1F90 = 8080.
                    return BitConverter.ToUInt16(new byte[2] { localPort[1], localPort[0] }, 0);
                }
            }
            public IPAddress RemoteAddress
            {
                get { return new IPAddress(remoteAddr); }
            }
            public ushort RemotePort
            {
                get { return BitConverter.ToUInt16(new byte[2] { remotePort[1], remotePort[0] }, 0); }
            }
            public MIB_TCP_STATE State
            {
                get { return (MIB_TCP_STATE)state; }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MIB_TCPTABLE_OWNER_PID
        {
            public uint dwNumEntries;
            /// <summary>
            /// SizeConst = 1 makes PtrToStructure read only the count and the first row;
            /// GetTcpTable reads every row itself by pointer arithmetic.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
            public MIB_TCPROW_OWNER_PID[] table;
        }        

        /// <summary>
        /// Values mirror the native state codes, so the raw state field casts straight to this
        /// enum.
        /// </summary>
        public enum MIB_TCP_STATE
        {
            MIB_TCP_STATE_CLOSED = 1,
            MIB_TCP_STATE_LISTEN = 2,
            MIB_TCP_STATE_SYN_SENT = 3,
            MIB_TCP_STATE_SYN_RCVD = 4,
            MIB_TCP_STATE_ESTAB = 5,
            MIB_TCP_STATE_FIN_WAIT1 = 6,
            MIB_TCP_STATE_FIN_WAIT2 = 7,
            MIB_TCP_STATE_CLOSE_WAIT = 8,
            MIB_TCP_STATE_CLOSING = 9,
            MIB_TCP_STATE_LAST_ACK = 10,
            MIB_TCP_STATE_TIME_WAIT = 11,
            MIB_TCP_STATE_DELETE_TCB = 12,
        }

        /// <summary>
        /// Member order matters because the native call takes this as an integer starting at 0, so
        /// TCP_TABLE_OWNER_PID_ALL is passed as 5.
        /// </summary>
        public enum TCP_TABLE_CLASS
        {
            TCP_TABLE_BASIC_LISTENER,
            TCP_TABLE_BASIC_CONNECTIONS,
            TCP_TABLE_BASIC_ALL,
            TCP_TABLE_OWNER_PID_LISTENER,
            TCP_TABLE_OWNER_PID_CONNECTIONS,
            TCP_TABLE_OWNER_PID_ALL,
            TCP_TABLE_OWNER_MODULE_LISTENER,
            TCP_TABLE_OWNER_MODULE_CONNECTIONS,
            TCP_TABLE_OWNER_MODULE_ALL
        }

        #endregion        

        #region Helper methods

        /// <summary>
        /// Gets all active TCP connections
        /// </summary>
        /// <returns>Returns array of <see cref="MIB_TCPROW_OWNER_PID"/> structures or null</returns>
        private static MIB_TCPROW_OWNER_PID[] GetTcpTable()
        {
            // Stays null when the second call returns non-zero, and IsPortTaken then reports the
            // port as free.
            MIB_TCPROW_OWNER_PID[] tcpTable = null;
            int buffSize = 0;
            

            // Only IPv4 connections are listed; ports bound only on IPv6 are not seen.
            UInt32 result = GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, (int)AddressFamily.InterNetwork, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
            // Sized from the length reported by the first call.
            var buffTable = Marshal.AllocHGlobal(buffSize);

            try
            {
                // If the table grew between the two calls, the buffer can be too small; the call
                // then returns non-zero and no rows are read.
                result = GetExtendedTcpTable(buffTable, ref buffSize, true, (int)AddressFamily.InterNetwork, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL);
                if (result == 0)
                {
                    var tab = (MIB_TCPTABLE_OWNER_PID)Marshal.PtrToStructure(buffTable,
                        typeof(MIB_TCPTABLE_OWNER_PID));
                    int rowStructSize = Marshal.SizeOf(typeof(MIB_TCPROW_OWNER_PID));
                    tcpTable = new MIB_TCPROW_OWNER_PID[tab.dwNumEntries];

                    // Skips the 4-byte dwNumEntries count to reach the first row; rows follow back
                    // to back, rowStructSize bytes apart.
                    IntPtr rowPtr = (IntPtr)((long)buffTable + 4);
                    for (int i = 0; i < tab.dwNumEntries; i++)
                    {
                        var tcpRow = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
                        tcpTable[i] = tcpRow;
                        rowPtr = (IntPtr)((long)rowPtr + rowStructSize);
                    }
                }

               
            }
            finally
            {
                // Runs even if marshalling throws; the rows were already copied into managed
                // structs, so nothing refers to the buffer afterwards.
                Marshal.FreeHGlobal(buffTable);
            }

            return tcpTable;
        }
        
        /// <summary>
        /// Compares the local port of every IPv4 row in any state, listening or not. On the first
        /// match it writes that row's owning process ID into pid and returns true; when nothing
        /// matches, pid keeps the caller's value.
        /// </summary>
        public static bool IsPortTaken(ushort port, ref uint pid)
        {
            var connections = GetTcpTable();
            if (connections != null)
            {
                foreach (var connection in connections)
                {
                    if (connection.LocalPort == port)
                    
                    {
                        pid = connection.ProcessId;

                        return true;
                        
                    }
                }
            }
            return false;
        }
        #endregion
    }
}
