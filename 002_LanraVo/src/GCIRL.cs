using IRInterface;
using System;
using System.Windows.Forms;
using System.Text;
using System.Runtime.InteropServices;

namespace LanraVo
{
    /// <summary>
    /// Learns infrared codes from a learner on a serial port, using Win32 calls directly. The port
    /// is opened only while learning and closed when the learning is done.
    /// </summary>
    class GCIRL : IRReceiver
    {
        //Windows API functions to control the serial port
        [DllImport("kernel32.dll")] static extern bool ClearCommError(int hFile, int lpErrors, object lpStat);
        [DllImport("kernel32.dll")] static extern bool PurgeComm(int hFile, int flags);
        [DllImport("kernel32.dll")] static extern int CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, 
           int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);
        [DllImport("kernel32.dll")] static extern bool GetCommState(int hFile, ref DCB lpDCB);
        [DllImport("kernel32.dll")] static extern bool BuildCommDCB(string lpDef, ref DCB lpDCB);
        [DllImport("kernel32.dll")] static extern bool GetCommTimeouts(int hFile,ref COMMTIMEOUTS lpCommTimeouts);
        [DllImport("kernel32.dll")] static extern bool SetCommTimeouts(int hFile, ref COMMTIMEOUTS lpCommTimeouts);
        [DllImport("kernel32.dll")] static extern bool ReadFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToRead, 
           ref int lpNumberOfBytesRead, ref OVERLAPPED lpOverlapped);
        [DllImport("kernel32.dll")] static extern bool WriteFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, 
           ref int lpNumberOfBytesWritten, ref OVERLAPPED lpOverlapped);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(int hObject);
        [DllImport("kernel32.dll")] static extern uint GetLastError();

        /// <summary>
        /// The fields follow the Win32 COMMTIMEOUTS layout in order. Reordering them would make the
        /// API read the wrong values.
        /// </summary>
        private struct COMMTIMEOUTS
        {
            public int ReadIntervalTimeout;
            public int ReadTotalTimeoutMultiplier;
            public int ReadTotalTimeoutConstant;
            public int WriteTotalTimeoutMultiplier;
            public int WriteTotalTimeoutConstant;
        } 

        /// <summary>
        /// The fields follow the Win32 DCB layout in order. DCBlength is never set here.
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

        /// <summary>
        /// The layout matches the 32-bit Win32 OVERLAPPED. The handle was opened without overlapped
        /// flags, so it is passed zeroed and the reads block.
        /// </summary>
        private struct OVERLAPPED 
        {
            public int Internal; 
            public int InternalHigh; 
            public int Offset; 
            public int OffsetHigh; 
            public int hEvent; 
        }

        private const uint GENERIC_READ  = 0x80000000;
	    private const uint GENERIC_WRITE = 0x40000000;
	    private const int OPEN_EXISTING  = 3;
	    private const int INVALID_HANDLE_VALUE = -1;
        
        /// <summary>
        /// A value of -1 means no port is open. Read and Write check for it before using the
        /// handle.
        /// </summary>
        private int hComm = -1;	//Hold the COM Handle 
        private int port_num; //Port Number to open the COM port on
	    private byte[] bytesReceived = new byte[512]; //Buffer containing the data received

        private void open()
        {
            DCB dcb = new DCB();
            COMMTIMEOUTS ctoCommPort = new COMMTIMEOUTS();

		    //Open the port
		    hComm = CreateFile("COM" + port_num, GENERIC_READ | GENERIC_WRITE, 0, 0, OPEN_EXISTING, 0, 0);

		    //Check to see if we were succesful, if not, then tell the user and stop
		    if (hComm == INVALID_HANDLE_VALUE)
		    {
                MessageBox.Show("Can't open COM" + port_num);
                return;
		    }

            // Discards all characters from the output or input buffer of a specified communications resource.
            PurgeComm(hComm, 0x000c);

            //Update the timeouts
            GetCommTimeouts(hComm, ref ctoCommPort);
            // With no interval or multiplier, each ReadFile waits at most 70 ms in total. It then
            // returns whatever has arrived, which may be zero bytes.
            ctoCommPort.ReadTotalTimeoutConstant = 70;
            ctoCommPort.ReadTotalTimeoutMultiplier = 0;
            ctoCommPort.WriteTotalTimeoutMultiplier = 0;
            ctoCommPort.WriteTotalTimeoutConstant = 0;
            SetCommTimeouts(hComm, ref ctoCommPort);

            //Get the current DCB State
            GetCommState(hComm, ref dcb);

            //Fill in options
            dcb.BaudRate = 9600; //Baud 9600
            // Clearing the flags first leaves only bit 0 set, which is binary mode. It also turns
            // off any flow control the port had before.
            dcb.flags = 0; //Clear the Flags
            dcb.flags |= (uint)(1); //Set flag to turn on binary mode
            dcb.Parity = 0x00; //No Parity
            dcb.ByteSize = 8; //8 bits
            dcb.StopBits = 0x00; //One stop bit
            // The settings are built into the DCB in memory, but no SetCommState call follows.
            // That leaves the port's current settings in effect.
            BuildCommDCB("COM" + port_num + ":baud=9600 data=8 stop = 0", ref dcb); //Build the new config structure from the settings string
        }

        /// <summary>
        /// This method will be called by the IR Lib to initialize the plugin
        /// </summary>
        bool IRReceiver.Initialize(int comPort)
        {
            // Only the port number is stored here. The port is not opened until LearnCommand runs,
            // so this always reports success.
            port_num = comPort;
          
            //We're good, return success
            return true;
        }

        int IRReceiver.port
        {
            get
            {
                return port_num;
            }
            set
            {
                port_num = value;
            }
        }

        /// <summary>
        /// function <c>Close</c> closes the communication/serial port. 
        /// </summary>
        private void Close()
        {
            // The handle field is not reset to -1 after closing. It keeps the old value until open
            // assigns a new one.
            if (hComm != INVALID_HANDLE_VALUE)
                CloseHandle(hComm);
        }

        /// <summary>
        /// function <c>Read</c> receives bytes from the communication port and returns
        /// them as a byte Array.
        /// function <c>Read</c> will receive max. the number of bytes specified as parameter. 
        /// The bytes read are returned as methods return value.
        /// The method syncronuosly reads, the call to <c>Read</c> returns readed data.
        /// </summary>
        /// <param name="NumBytes">Max number of bytes returned</param>
        /// <returns>Returns The bytes read as return value</returns>
        public byte[] Read(int NumBytes)
        {
            //Create a ReadBuffer which will be returned by the method
            byte[] ReadBuffer = new byte[NumBytes];
            byte[] ReadBuffer2;

            if (hComm != INVALID_HANDLE_VALUE)
            {
                OVERLAPPED ovlRead = new OVERLAPPED();
                int BytesRead = 0;

                // Only the first BytesRead bytes are copied out. A timed-out read therefore gives
                // an empty array rather than 512 zero bytes.
                ReadFile(hComm, ReadBuffer, NumBytes, ref BytesRead, ref ovlRead);
                ReadBuffer2 = new byte[BytesRead];
                Array.Copy(ReadBuffer, ReadBuffer2, BytesRead);

            }
            else
                throw new System.ApplicationException("Comm Port Not Open");
            return ReadBuffer2;
        }

        /// <summary>
        /// function <c>Write</c> writes the bytes to the communication port.
        /// </summary>
        /// <param name="WriteBytes">The bytes to write given by paramter WriteBytes</param>
        public void Write(byte[] WriteBytes)
        {
            if (hComm != INVALID_HANDLE_VALUE)
            {
                OVERLAPPED ovlWrite = new OVERLAPPED();
                int BytesWritten = 0;
                
                WriteFile(hComm, WriteBytes, WriteBytes.Length, ref BytesWritten, ref ovlWrite);
            }
            else
                throw new System.ApplicationException("Comm Port Not Open");
        }

        /// <summary>
        /// Reads keep adding to the text until it starts with "GC-IRL" and contains a carriage
        /// return. If the first bytes read do not start with that prefix, the loop never ends. Any
        /// bytes after the carriage return are returned along with the command.
        /// </summary>
        string IRReceiver.LearnCommand()
        {
           try
           {
               //Open the serial port for reading
               open();

               //Create a local buffer for the string we are going to return
               string ret = "";

               //We will return when we have 1 full command
               //That is, we received the string beginning with GC-IRL and ending with \r
               while (!ret.StartsWith("GC-IRL") || !ret.Contains("\r"))
               {
                   //Read 512 chars from the serial port
                   bytesReceived = Read(512);
                   //Add the chars to the string buffer
                   ret += Encoding.Default.GetString(bytesReceived);
               }

               //We're done now, so close the serial port
               Close();

               //Return the retrieved string
               return ret;
           }
           catch (Exception e)
           {
               // On any failure the user is shown a message, and the exception text is returned in
               // place of a code. The port is not closed on this path.
               MessageBox.Show("Can't connect to the GC-IRL on COM" + port_num + ".\r\nPlease check the connection and try again.");

               return e.Message;
           }
        }
    }
}
