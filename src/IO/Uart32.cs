/*
 * Declares bindings to functions exported by uart32.dll for serial ports: counting, probing and
 * scanning ports, opening a port into an int handle, sending and receiving 1, 2, 4 or N bytes or
 * strings, and closing. Open fills in the handle. Every send, receive, verbose and close call then
 * takes that handle. The managed overloads that take Int32 values mask or cast them to the width
 * the native call expects, and copy received values back out as Int32.
 */
using System;
using System.Text;

namespace IO
{
    /// <summary>
    /// Callback type passed to Open. It is marshalled as a cdecl function pointer that receives one
    /// string.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    public delegate void StdOutFunc_t(String line);

    class Uart32
    {
        /////////////////////////////////////////////////////
        // external functions
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32PortTotal")]
        public extern static int PortTotal();
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32PortIndex")]
        public extern static int PortIndex(int i);
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32PortIsAvailable")]
        public extern static bool PortIsAvailable(int n);
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32PortIsInstalled")]
        public extern static bool PortIsInstalled(int n);
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32PortProbe")]
        public extern static int PortProbe(int n);
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32PortScan")]
        public extern static int PortScan(out UInt32 installed, out UInt32 inuse);

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Init")]
        public static extern void Init();
        /// <summary>
        /// handle is passed by reference so the native call can write the opened handle into it.
        /// The defaults are port -1, 115200 baud, no callback and verbose 0.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Open")]
        public static extern int Open(ref int handle, int nPort = -1, int nBaud = 115200, StdOutFunc_t func = null, int verbose = 0);
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Close")]
        public static extern int Close(int handle);

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Send1")]
        public static extern int Send1(int handle, byte BYTES1);
        public static int Send1(int handle, Int32 BYTE1)
        {
            // Keeps only the low 8 bits, so 0x1FF sends 0xFF and -1 sends 0xFF.
            return Send1(handle, (byte)(BYTE1 & 0xFF));
        }
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Send2")]
        public static extern int Send2(System.IntPtr handle, System.UInt16 BYTES2);
        public static int Send2(int handle, Int32 BYTE2)
        {
            // The native Send2 is declared with an IntPtr handle, so the int handle is converted.
            // The value is masked to 16 bits, so 0x12345 sends 0x2345.
            return Send2((IntPtr)handle, (UInt16)(BYTE2 & 0xFFFF));
        }

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Send4")]
        public static extern int Send4(int handle, uint BYTE4);
        public static int Send4(int handle, Int32 BYTE4)
        {
            // Reinterprets the sign bit in the default unchecked context, so -1 is sent as
            // 0xFFFFFFFF.
            return Send4(handle, (uint)(BYTE4));
        }

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32SendN")]
        public static extern int SendN(int handle, byte[] byte_buf, int byte_len);

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32SendStr")]
        public static extern int SendStr(int handle, StringBuilder msgstr, int msglen);
        public static int SendStr(int handle, String msgstr)
        {
            // Capacity is one more than the text length.
            StringBuilder buf = new StringBuilder(msgstr.Length + 1);
            buf.AppendLine(msgstr);
            // AppendLine adds Environment.NewLine to the buffer, but the length passed is that of
            // the original string only. For example, "ab" is sent with msglen 2.
            return SendStr(handle, buf, msgstr.Length);
        }

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Recv1")]
        public static extern int Recv1(int handle, out byte BYTES1, int time_msec = 0);
        /// <summary>
        /// Callers passing an out Int32 reach this overload. Its timeout default is 3000, while the
        /// native Recv1 binding defaults to 0.
        /// </summary>
        public static int Recv1(int handle, out Int32 BYTES1, int time_msec = 3000)
        {
            byte BYTES1_local;
            int result = Recv1(handle, out BYTES1_local, time_msec);
            BYTES1 = BYTES1_local;
            return result;
        }
        
        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Recv2")]
        public static extern int Recv2(int handle, out UInt16 BYTES2, int time_msec = 3000);
        public static int Recv2(int handle, out Int32 BYTES2, int time_msec = 3000)
        {
            UInt16 BYTES2_local;
            int result = Recv2(handle, out BYTES2_local, time_msec);
            BYTES2 = BYTES2_local;
            return result;
        }

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32Recv4")]
        public static extern int Recv4(int handle, out UInt32 BYTES4, int time_msec = 3000);
        public static int Recv4(int handle, out Int32 BYTES4, int time_msec = 3000)
        {
            UInt32 BYTES4_local;
            int result = Recv4(handle, out BYTES4_local, time_msec);
            // The 32-bit value is reinterpreted as signed, so 0xFFFFFFFF comes back as -1.
            BYTES4 = (Int32)BYTES4_local;
            return result;
        }

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32RecvStr")]
        public static extern int RecvStr(int handle, ref StringBuilder msgstr, int msglen, byte delimiter = (byte)'\n', long time_msec = 3000);

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32RecvN")]
        public static extern int RecvN(int handle, byte[] byte_buf, int byte_len, long time_msec = 3000);

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32RecvWait")]
        public static extern int RecvWait(int handle);

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32GetPort")]
        public static extern int GetPort(IntPtr handle);

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32GetVerbose")]
        public static extern int Uart32GetVerbose(int H);

        [System.Runtime.InteropServices.DllImport("uart32.dll", EntryPoint = "Uart32SetVerbose")]
        public static extern int Uart32SetVerbose(int H, int verbose);
    }
}
