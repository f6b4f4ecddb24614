using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text.RegularExpressions;


namespace LanraVo
{
    /// <summary>
    /// Wrap access to the Windows COM port API
    /// to learn infrared commands from a GlobalCache GC-IRL receiver.
    /// </summary>
    public class GCIRL : IRReceiver
    {
        #region Globals
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const int OPEN_EXISTING = 3;
        private const int INVALID_HANDLE_VALUE = -1;

        //File pointer to the port
        private int hComm = INVALID_HANDLE_VALUE;
        // Holds bytes as sent by the GC-IRL
        private byte[] bytesReceived = new byte[512];
        // the port number
        private int port_num;

        //Structures to be passed to the API
        private struct OVERLAPPED
        {
            public int Internal;
            public int InternalHigh;
            public int Offset;
            public int OffsetHigh;
            public int hEvent;
        }

        private struct COMMTIMEOUTS
        {

            public int ReadIntervalTimeout;
            public int ReadTotalTimeoutMultiplier;
            public int ReadTotalTimeoutConstant;
            public int WriteTotalTimeoutMultiplier;
            public int WriteTotalTimeoutConstant;

        }

        #endregion

        #region Structures
        /// <summary>
        /// An API structure used to create the port handle
        /// </summary>
        public struct DCB
        {

            public int DCBlength;
            public int BaudRate;
            public uint flags;
            public ushort wReserved;
            public ushort XonLim;
            public ushort XoffLim;
            public byte ByteSize;
            public byte Parity;
            public byte StopBits;
            public char XonChar;
            public char XoffChar;
            public char ErrorChar;
            public char EofChar;
            public char EvtChar;
            public ushort wReserved1;

        }
        #endregion

        #region API Declarations

        [DllImport("kernel32.dll", EntryPoint = "ClearCommError")]
        private static extern bool ClearCommError(
             int hFile,     // handle to open communications device
             int lpErrors,  // error code
             object lpStat // pointer to communications status
           );

        [DllImport("kernel32.dll", EntryPoint = "PurgeComm")]
        private static extern bool PurgeComm(
             int hFile,     // handle to COMM port
             int flags  // action to perform
           );

        [DllImport("kernel32.dll", EntryPoint = "CreateFile")]
        private static extern int CreateFile(
             string lpFileName,                         // file name
             uint dwDesiredAccess,                      // access mode
             int dwShareMode,                              // share mode
             int lpSecurityAttributes,  // SD
             int dwCreationDisposition,        // how to create
             int dwFlagsAndAttributes,         // file attributes
             int hTemplateFile    // handle to template file
           );

        [DllImport("kernel32.dll", EntryPoint = "GetCommState")]
        private static extern bool GetCommState(
             int hFile,                                  // handle to communications device
             ref DCB lpDCB        // device-control block
           );

        [DllImport("kernel32.dll", EntryPoint = "SetCommState")]
        private static extern bool SetCommState(
             int hFile,                                  // handle to communications device
             ref DCB lpDCB        // device-control block
           );

        [DllImport("kernel32.dll", EntryPoint = "BuildCommDCB")]
        private static extern bool BuildCommDCB(
             string lpDef,                          // device-control string
             ref DCB lpDCB            // device-control block
           );

        [DllImport("kernel32.dll", EntryPoint = "GetCommTimeouts")]
        private static extern bool GetCommTimeouts(
          int hFile,      // handle to comm device
          ref COMMTIMEOUTS lpCommTimeouts // time-out values
          );

        [DllImport("kernel32.dll", EntryPoint = "SetCommTimeouts")]
        private static extern bool SetCommTimeouts(
           int hFile,      // handle to comm device
           ref COMMTIMEOUTS
           lpCommTimeouts // time-out values
           );

        [DllImport("kernel32.dll", EntryPoint = "ReadFile")]
        private static extern bool ReadFile(
             int hFile,                          // handle to file
             byte[] lpBuffer,           // data buffer
             int nNumberOfBytesToRead,        // number of bytes to read
             ref int lpNumberOfBytesRead,      // number of bytes read
             ref OVERLAPPED lpOverlapped);      // overlapped buffer

        [DllImport("kernel32.dll", EntryPoint = "WriteFile")]
        private static extern bool WriteFile(
          int hFile,                      // handle to file
             byte[] lpBuffer,        // data buffer
           int nNumberOfBytesToWrite,     // number of bytes to write
             ref int lpNumberOfBytesWritten,   // number of bytes written
             ref OVERLAPPED lpOverlapped// overlapped buffer
           );

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(int hObject);

        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern uint GetLastError();

        #endregion
        /// <summary>
        /// Open the com port at 9600 baud
        /// </summary>
        private void open()
        {
            //Structures for API Calls
            DCB myDCB = new DCB();
            COMMTIMEOUTS myComTimeout = new COMMTIMEOUTS();
            // Share mode 0 asks for exclusive access, so this fails if another program already has
            // the port open.
            hComm = CreateFile("COM" + port_num, GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING, 0, 0);
            if (hComm == INVALID_HANDLE_VALUE)
                MessageBox.Show("Can't open COM" + port_num.ToString());
            else
            {
                // The flags 0x0008 | 0x0004 clear the receive and transmit buffers, so leftover
                // bytes from an earlier session do not get mixed into the new reply.
                PurgeComm(hComm, 0x0008 | 0x0004);
                GetCommTimeouts(hComm, ref myComTimeout);
                // Each read waits at most about 70 ms in total whatever the length requested, so
                // the read loop in LearnCommand keeps polling instead of blocking.
                myComTimeout.ReadTotalTimeoutConstant = 70;
                myComTimeout.ReadTotalTimeoutMultiplier = 0;
                myComTimeout.WriteTotalTimeoutMultiplier = 0;
                myComTimeout.WriteTotalTimeoutConstant = 0;
                SetCommTimeouts(hComm, ref myComTimeout);
                GetCommState(hComm, ref myDCB);
                myDCB.BaudRate = 9600;
                // This keeps only bit 0 of the flags, which is the binary-mode bit, and clears all
                // the others.
                myDCB.flags &= 0x00000000;
                myDCB.flags |= 0x00000001;
                myDCB.Parity = 0;
                myDCB.ByteSize = 8;
                myDCB.StopBits = 0;
                BuildCommDCB("COM" + port_num + ":baud=9600" + " data=8" + " stop = 0", ref myDCB);
                SetCommState(hComm, ref myDCB);
            }
        }

        /// <summary>
        /// Initializes the port 
        /// </summary>
        /// <param name="comPort">the com port to connect to</param>
        /// <returns>true, if successful</returns>
        bool IRReceiver.Initialize(int comPort)
        {
            port_num = comPort;
            return true;
        }

        /// <summary>
        /// returns the port number
        /// </summary>
        int IRReceiver.port
        {
            get { return port_num; }
            set { port_num = value; }
        }

        /// <summary>
        /// close port handle
        /// </summary>
        private void Close()
        {
            if (hComm != INVALID_HANDLE_VALUE)
            {
                CloseHandle(hComm);
                hComm = INVALID_HANDLE_VALUE;
            }
        }

        /// <summary>
        /// Read a variable number of bytes from the port
        /// </summary>
        /// <param name="NumBytes">amount of bytes to read</param>
        /// <returns>byte array of what was received</returns>
        public byte[] Read(int NumBytes)
        {
            byte[] rtnBytes = new byte[NumBytes];
            if (hComm != INVALID_HANDLE_VALUE)
            {
                OVERLAPPED ovStruct = new OVERLAPPED();
                int BytesRead = 0;
                if (!ReadFile(hComm, rtnBytes, NumBytes, ref BytesRead, ref ovStruct))
                    throw new System.ApplicationException("Comm Port Read Failed");
                // Only the bytes actually read are returned. A read that times out gives back an
                // empty array.
                byte[] rtnBytes2 = new byte[BytesRead];
                System.Array.Copy(rtnBytes, rtnBytes2, BytesRead);
                return rtnBytes2;
            }
            else
            {
                throw new System.ApplicationException("Comm Port Not Open");
            }
        }

        /// <summary>
        /// Write out an arroy of bytes to the port
        /// </summary>
        /// <param name="WriteBytes">Array of bytes to send</param>
        public void Write(byte[] WriteBytes)
        {
            if (hComm != INVALID_HANDLE_VALUE)
            {
                OVERLAPPED ovStruct = new OVERLAPPED();
                int BytesWritten = 0;
                WriteFile(hComm, WriteBytes, WriteBytes.Length, ref BytesWritten, ref
                ovStruct);
            }
            else
            {
                throw new System.ApplicationException("Comm Port Not Open");
            }

        }

        /// <summary>
        /// Receive the IR from the device
        /// </summary>
        /// <returns>
        /// Index 0, the transmit frequency.
        /// Index 1, the IR output.
        /// </returns>
        string[] IRReceiver.LearnCommand()
        {
            string ret;
            string freq, IRA, IRB, IRC, IRD, IRE, IRF, IRG, IRH, IRI, IRJ, IRK, IRL, IRM;
            int i;
            string[] result;
            try
            {
                open(); // open the com port
                // get the command bits
                ret = "";
                // Keeps reading in chunks of up to 512 bytes until the text starts with "GC-IRL"
                // and holds a carriage return; bytes before that header are dropped. After 30
                // seconds without a command it gives up.
                DateTime giveUp = DateTime.Now.AddSeconds(30);
                while (!(ret.StartsWith("GC-IRL") && ret.Contains("\r")))
                {
                    if (DateTime.Now > giveUp)
                        throw new TimeoutException("No IR command came from the GC-IRL");
                    bytesReceived = Read(512);
                    ret += Encoding.Default.GetString(bytesReceived);
                    if (ret.Contains("GC-IRL"))
                        ret = ret.Substring(ret.IndexOf("GC-IRL"));
                }

                // close the com port
                Close();
                
                // parse out the bits
                freq = ret.Substring(ret.IndexOf(",") + 1, ret.IndexOf(",", ret.IndexOf(",") + 1) - ret.IndexOf(",") - 1);
                IRA = ""; IRB = ""; IRC = ""; IRD = ""; IRE = ""; IRF = ""; IRG = ""; IRH = ""; IRI = ""; IRJ = ""; IRK = ""; IRL = ""; IRM = "";
                // Drops everything up to and including the frequency and the character after it,
                // and removes carriage returns, leaving only the pulse data.
                ret = ret.Substring(ret.IndexOf(freq) + freq.Length + 1).Replace("\r", "");
                // Only digits and commas are routed here. Each slot IRA to IRM takes characters
                // until it holds two commas, and then later characters go to the next slot.
                // Letters are passed over here and stay in ret as references to these slots.
                for (i = 0; i < ret.Length; i++)
                {
                    // Characters that arrive once all thirteen slots hold two commas are dropped
                    // silently.
                    if (System.Text.RegularExpressions.Regex.IsMatch(ret.Substring(i, 1), @"\d") || ret.Substring(i, 1) == ",")
                        if (IRA.IndexOf(",", IRA.IndexOf(",") + 1) == -1) IRA += ret.Substring(i, 1);
                        else if (IRB.IndexOf(",", IRB.IndexOf(",") + 1) == -1) IRB += ret.Substring(i, 1);
                        else if (IRC.IndexOf(",", IRC.IndexOf(",") + 1) == -1) IRC += ret.Substring(i, 1);
                        else if (IRD.IndexOf(",", IRD.IndexOf(",") + 1) == -1) IRD += ret.Substring(i, 1);
                        else if (IRE.IndexOf(",", IRE.IndexOf(",") + 1) == -1) IRE += ret.Substring(i, 1);
                        else if (IRF.IndexOf(",", IRF.IndexOf(",") + 1) == -1) IRF += ret.Substring(i, 1);
                        else if (IRG.IndexOf(",", IRG.IndexOf(",") + 1) == -1) IRG += ret.Substring(i, 1);
                        else if (IRH.IndexOf(",", IRH.IndexOf(",") + 1) == -1) IRH += ret.Substring(i, 1);
                        else if (IRI.IndexOf(",", IRI.IndexOf(",") + 1) == -1) IRI += ret.Substring(i, 1);
                        else if (IRJ.IndexOf(",", IRJ.IndexOf(",") + 1) == -1) IRJ += ret.Substring(i, 1);
                        else if (IRK.IndexOf(",", IRK.IndexOf(",") + 1) == -1) IRK += ret.Substring(i, 1);
                        else if (IRL.IndexOf(",", IRL.IndexOf(",") + 1) == -1) IRL += ret.Substring(i, 1);
                        else if (IRM.IndexOf(",", IRM.IndexOf(",") + 1) == -1) IRM += ret.Substring(i, 1);
                }
                // remove a trailing comma if any
                if (IRA.EndsWith(",")) IRA = IRA.Substring(0, IRA.Length - 1);
                // Each slot usually ends with the comma that filled it, so that comma is trimmed
                // before the slot is put back into the data.
                if (IRB.EndsWith(",")) IRB = IRB.Substring(0, IRB.Length - 1);
                if (IRC.EndsWith(",")) IRC = IRC.Substring(0, IRC.Length - 1);
                if (IRD.EndsWith(",")) IRD = IRD.Substring(0, IRD.Length - 1);
                if (IRE.EndsWith(",")) IRE = IRE.Substring(0, IRE.Length - 1);
                if (IRF.EndsWith(",")) IRF = IRF.Substring(0, IRF.Length - 1);
                if (IRG.EndsWith(",")) IRG = IRG.Substring(0, IRG.Length - 1);
                if (IRH.EndsWith(",")) IRH = IRH.Substring(0, IRH.Length - 1);
                if (IRI.EndsWith(",")) IRI = IRI.Substring(0, IRI.Length - 1);
                if (IRJ.EndsWith(",")) IRJ = IRJ.Substring(0, IRJ.Length - 1);
                if (IRK.EndsWith(",")) IRK = IRK.Substring(0, IRK.Length - 1);
                if (IRL.EndsWith(",")) IRL = IRL.Substring(0, IRL.Length - 1);
                if (IRM.EndsWith(",")) IRM = IRM.Substring(0, IRM.Length - 1);

                // put the bits in their original order
                // remove any extra commas that might occur
                ret = ret.Replace("A", "," + IRA).Replace("B", "," + IRB).Replace("C", "," + IRC).Replace("D", "," + IRD).Replace("E", "," + IRE).Replace("F", "," + IRF).Replace("G", "," + IRG).Replace("H", "," + IRH).Replace("I", "," + IRI).Replace("J", "," + IRJ).Replace("K", "," + IRK).Replace("L", "," + IRL).Replace("M", "," + IRM).Replace(",,", ",");

                // return the result
                result = new string[2];
                result[0] = freq;
                result[1] = ret;
                ret = null; freq = null;
                return result;
            }  // end of try
            catch (Exception ex)
            {
                Close();
                // On any failure, the array returned has a single element, the exception message,
                // instead of two. Callers can tell the cases apart by the array length.
                MessageBox.Show("Can't connect to the GC-IRL on COM" + port_num + ".\r\nPlease check the connection and try again.");
                result = new string[1];
                result[0] = ex.Message;
                return result;
            }
        }
    }
}
