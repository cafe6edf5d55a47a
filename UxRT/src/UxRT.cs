/*
 * Wraps a serial port, whose name comes from a UxRTInterface, and reports most failures through
 * the Error event instead of throwing. Port settings pass straight through to the SerialPort. Data
 * goes out in one of two ways: a single blocking Send, or a chain of asynchronous writes started
 * by RegisterForWrite, in which each completed chunk pulls the next from the ReadyToSend callback
 * until it returns null. Incoming bytes are read in the port's DataReceived handler and passed on
 * through DataReceived. When TextMode is set, outgoing line breaks are rewritten by SendPerR and
 * SendPerN, and incoming ones by ExpectPerR and ExpectPerN. Connect must succeed first; before
 * that, Send and RegisterForWrite only raise Error.
 */
using System;
using CableInterface.UxRT;
using System.IO.Ports;


namespace UxRT
{
    public class UxRT
    {
        /// <summary>
        /// Kept so ShutDown can hand the device back with releaseUxRT, after the constructor has
        /// claimed it with getUxRT.
        /// </summary>
        private CableInterface.UxRT.UxRTInterface theUxrtInterface = null;
        /// <summary>
        /// Created once in the constructor and reused across Connect and Disconnect. Every property
        /// below reads or writes it directly, so settings made while closed apply at the next Open.
        /// </summary>
        private SerialPort theSerialPort = null;
        // The last byte that text mode passed to the port, carried into the next Send or chunk
        private byte lastSentByte = 0;

        private string p_DeviceName = null;
        public string DeviceName
        {
            get { return p_DeviceName; }
        }

        /// <summary>
        /// Counts bytes as written to the port. In text mode it includes added CR or LF bytes and
        /// leaves out dropped ones, and a RegisterForWrite chunk is counted when its write starts.
        /// </summary>
        private int p_Sent = 0;
        public int Sent
        {
            get { return p_Sent; }
        }
        /// <summary>
        /// Counts bytes read from the port before ProcessReadData expands any line breaks, so it
        /// can be lower than the total length delivered through DataReceived.
        /// </summary>
        private int p_Received = 0;
        public int Received
        {
            get { return p_Received; }
        }

        public bool IsConnected
        {
            get { return theSerialPort.IsOpen; }
        }

        /// <summary>
        /// Like the other settings below, a value the port rejects raises Error instead of throwing
        /// to the caller.
        /// </summary>
        public int BaudRate
        {
            get { return theSerialPort.BaudRate; }
            set
            {
                try
                {
                    theSerialPort.BaudRate = value;
                }
                catch (Exception)
                {
                    OnError("Error setting baud rate.");
                }
            }
        }
        public Parity ParitySettings
        {
            get { return theSerialPort.Parity; }
            set
            {
                try
                {
                    theSerialPort.Parity = value;
                }
                catch (Exception)
                {
                    OnError("Error setting parity.");
                }
            }     
        }
        public int DataBitNum
        {
            get { return theSerialPort.DataBits; }
            set
            {
                try
                {
                    theSerialPort.DataBits = value;
                }
                catch (Exception)
                {
                    OnError("Error setting data bit number.");
                }
            }
        }
        public int StopBitNum
        {
            // StopBits.OnePointFive has no case here and comes back as -1.
            get
            {
                switch (theSerialPort.StopBits)
                {
                    case StopBits.None: return 0;
                    case StopBits.One: return 1;
                    case StopBits.Two: return 2;
                }
                return -1;
            }
            set
            {
                try
                {
                    // Only 0, 1 and 2 are mapped. Any other number throws here and ends as the
                    // same Error as a setting the port rejects.
                    switch (value)
                    {
                        case 0:
                            theSerialPort.StopBits = StopBits.None;
                            break;
                        case 1:
                            theSerialPort.StopBits = StopBits.One;
                            break;
                        case 2:
                            theSerialPort.StopBits = StopBits.Two;
                            break;
                        default:
                            throw new Exception("1.5");
                    }
                }
                catch (Exception)
                {
                    OnError("Error setting stop bit number.");
                }
            }
        }
        public int ReadTimeout
        {
            get { return theSerialPort.ReadTimeout; }
            set
            {
                try
                {
                    theSerialPort.ReadTimeout = value;
                }
                catch (Exception)
                {
                    OnError("Error setting read timeout.");
                }
            }
        }
        public int WriteTimeout
        {
            get { return theSerialPort.WriteTimeout; }
            set
            {
                try
                {
                    theSerialPort.WriteTimeout = value;
                }
                catch (Exception)
                {
                    OnError("Error setting write timeout.");
                }
            }
        }
        /// <summary>
        /// Maps to ReceivedBytesThreshold, the number of waiting bytes that makes the port fire the
        /// event handled by theSerialPort_DataReceived.
        /// </summary>
        public int ReadThreshold
        {
            get { return theSerialPort.ReceivedBytesThreshold; }
            set
            {
                try
                {
                    theSerialPort.ReceivedBytesThreshold = value;
                }
                catch (Exception)
                {
                    OnError("Error setting read threshold.");
                }
            }
        }
        public int ReadBuffer
        {
            get { return theSerialPort.ReadBufferSize; }
            set
            {
                try
                {
                    theSerialPort.ReadBufferSize = value;
                }
                catch (Exception)
                {
                    OnError("Error setting read buffer size.");
                }
            }
        }
        public int WriteBuffer
        {
            get { return theSerialPort.WriteBufferSize; }
            set
            {
                try
                {
                    theSerialPort.WriteBufferSize = value;
                }
                catch (Exception)
                {
                    OnError("Error setting write buffer size.");
                }
            }
        }

        /// <summary>
        /// These public fields are read on every call: ExpectPerR and ExpectPerN by
        /// ProcessReadData, and SendPerR and SendPerN by ProcessSendData. TextMode switches both
        /// translations on or off, and a change takes effect at the next Send, chunk or received
        /// block.
        /// </summary>
        public bool ExpectPerR = true;
        public bool ExpectPerN = true;
        public bool SendPerR = true;
        public bool SendPerN = true;
        public bool TextMode = true;


        public event UARTConnectedDelegate Connected;
        private void OnConnected()
        {
            if (Connected!=null) Connected();
        }
        public event UARTDisconnectedDelegate Disconnected;
        private void OnDisconnected()
        {
            if (Disconnected != null) Disconnected();
        }
        public event UARTErrorDelegate Error;
        private void OnError(string message)
        {
            if (Error != null) Error(message);
        }
        public event UARTDataReceivedDelegate DataReceived;
        private void OnDataReceived(byte[] data)
        {
            if (DataReceived != null) DataReceived(data);
        }
        // RegisterForWrite takes a delegate which is called every time the port is ready
        // to send data, until the callback returns null
        public event UARTReadyToSendDelegate ReadyToSend;
        private byte[] OnReadyToSend(int num)
        {
            if (ReadyToSend != null) return ReadyToSend(num);
            return null;
        }



        /// <summary>
        /// Claims the device through the interface before asking for its port name, passing USRT to
        /// both calls. Only creating and setting up the SerialPort is wrapped, so a failure there
        /// surfaces as a plain Exception. The port stays closed until Connect.
        /// </summary>
        public UxRT(UxRTInterface theUxrtInterface, bool USRT)
        {
            this.theUxrtInterface = theUxrtInterface;
            this.theUxrtInterface.getUxRT(USRT);

            p_DeviceName = theUxrtInterface.getCOMPortName(USRT);

            try
            {
                theSerialPort = new SerialPort(p_DeviceName);
                theSerialPort.Handshake = Handshake.None;
                theSerialPort.DiscardNull = false;
            }
            catch (Exception)
            {
                throw new Exception("Error initializing device!");
            }
        }

        /// <summary>
        /// Disconnected is raised and the interface released only when Close succeeds. If Close
        /// throws, Error is raised instead and the device stays claimed.
        /// </summary>
        public void ShutDown()
        {
            try
            {
                theSerialPort.Close();
            }
            catch (Exception)
            {
                OnError("Error closing device");
                return;
            }
            OnDisconnected();

            theUxrtInterface.releaseUxRT();
        }

        public void Connect()
        {
            try
            {
                theSerialPort.Open();
                // Removing before adding keeps a single subscription when Connect runs again after
                // Disconnect, because the handler from the earlier Connect is still attached. A
                // new delegate for the same method and instance compares equal, so the removal
                // finds the old one.
                theSerialPort.DataReceived -= new SerialDataReceivedEventHandler(theSerialPort_DataReceived);
                theSerialPort.DataReceived += new SerialDataReceivedEventHandler(theSerialPort_DataReceived);
            }
            catch (Exception)
            {
                OnError("Error opening device");
                return;
            }
            OnConnected();
        }
        public void Disconnect()
        {
            try
            {
                theSerialPort.Close();
            }
            catch (Exception)
            {
                OnError("Error closing device.");
                return;
            }
            OnDisconnected();
        }

        /// <summary>
        /// Blocking write of one buffer. In text mode the data is translated first, so the length
        /// written and added to Sent is that of the translated array, and lastSentByte has already
        /// moved on even if the write then fails.
        /// </summary>
        public void Send(byte[] data)
        {
            if (!theSerialPort.IsOpen)
            {
                OnError("Device not open.");
                return;
            }

            if (TextMode)
                ProcessSendData(ref data);

            try
            {
                theSerialPort.Write(data,0,data.Length);
                p_Sent += data.Length;
            }
            catch (Exception)
            {
                OnError("Error writing to device.");
                // A failure that also left the port closed is reported as a disconnect as well,
                // after Error.
                if (!theSerialPort.IsOpen)
                {
                    OnDisconnected();
                }
            }
        }

        public void SetRTSHigh()
        {
            theSerialPort.RtsEnable = false;
        }

        public void SetRTSLow()
        {
            theSerialPort.RtsEnable = true;
        }

        /// <summary>
        /// Each CR or LF becomes the terminator chosen by SendPerR and SendPerN, except that a CR
        /// or LF that directly follows a CR is dropped, even when that CR ended the previous Send
        /// or chunk. With both flags set, "a\r\nb" becomes a CR
        /// LF b, and "a\nb" also becomes a CR LF b. With neither flag set, line breaks are removed
        /// entirely.
        /// </summary>
        void ProcessSendData(ref byte[] data)
        {
            // The first pass only counts the output length so the array is allocated once. Both
            // passes must apply the same rules; otherwise the second pass runs past the end of
            // tdata or leaves zero bytes at its tail.
            int cnt = 0;
            byte last = lastSentByte;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 13 || data[i] == 10)
                {
                    // Example with both flags set and lastSentByte 0: the bytes x then CR yield x
                    // CR LF and leave lastSentByte at 13, so a following Send of LF then y drops
                    // the LF and yields only y.
                    if (last != 13)
                    {
                        if (SendPerR)
                            ++cnt;
                        if (SendPerN)
                            ++cnt;
                    }
                }
                else ++cnt;
                // Tracks the input byte, not the output, so with neither flag set a CR still
                // suppresses a following LF even though nothing was written for it.
                last = data[i];
            }
            byte[] tdata = new byte[cnt];
            cnt = 0;
            last = lastSentByte;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 13 || data[i] == 10)
                {
                    if (last != 13)
                    {
                        if (SendPerR)
                        {
                            tdata[cnt] = 13;
                            ++cnt;
                        }
                        if (SendPerN)
                        {
                            tdata[cnt] = 10;
                            ++cnt;
                        }
                    }
                }
                else
                {
                    tdata[cnt] = data[i];
                    ++cnt;
                }
                last = data[i];
            }
            // Saved for the next Send or chunk. An empty input leaves it unchanged.
            lastSentByte = last;
            data = tdata;
        }

        /// <summary>
        /// Runs on the thread SerialPort uses for its events, not the caller's, so Error,
        /// Disconnected and DataReceived raised here reach their subscribers on that thread.
        /// </summary>
        void theSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The buffer is sized from the bytes available when the event fires, and cut to what
            // Read returns. Bytes that arrive later are handled by a later event.
            byte[] data = new byte[theSerialPort.BytesToRead];
            try
            {
                Array.Resize(ref data, theSerialPort.Read(data, 0, data.Length));
            }
            catch (Exception)
            {
                OnError("Error reading from device.");
                if (!theSerialPort.IsOpen)
                {
                    OnDisconnected();
                }
                return;
            }
            p_Received += data.Length;
            if (TextMode)
                ProcessReadData(ref data);
            OnDataReceived(data);
        }
        void ProcessReadData(ref byte[] data)
        {
            // Runs only when at least one flag is clear; with both set, the data passes on
            // unchanged. A CR becomes CR LF under ExpectPerR and an LF becomes CR LF under
            // ExpectPerN, with no look at neighbours, so with only ExpectPerR set, a CR LF becomes
            // CR LF LF. With neither set, the bytes are copied as they are.
            if (!ExpectPerN || !ExpectPerR)
            {
                // Each matched CR or LF adds one extra byte, since it is written as two.
                int cnt = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == 13 && ExpectPerR) ++cnt;
                    if (data[i] == 10 && ExpectPerN) ++cnt;
                    ++cnt;
                }
                byte[] tdata = new byte[cnt];
                cnt = 0;
                // Example with ExpectPerN set and ExpectPerR clear: a LF b counts 4 and fills a CR
                // LF b.
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == 13 && ExpectPerR)
                    {
                        tdata[cnt] = 13; ++cnt;
                        tdata[cnt] = 10; ++cnt;
                    }
                    else if (data[i] == 10 && ExpectPerN)
                    {
                        tdata[cnt] = 13; ++cnt;
                        tdata[cnt] = 10; ++cnt;
                    }
                    else
                    {
                        tdata[cnt] = data[i];
                        ++cnt;
                    }
                }
                data = tdata;
            }
        }
        

        /// <summary>
        /// Starts the chain by subscribing del and pulling the first chunk on the caller's thread.
        /// ReadyToSend is a public event, so any handler already attached, whether from a chain
        /// still running or added directly, makes this call refuse with Error.
        /// </summary>
        public void RegisterForWrite(UARTReadyToSendDelegate del)
        {
            if (!theSerialPort.IsOpen)
            {
                OnError("Device not open.");
                return;
            }

            if (ReadyToSend != null)
            {
                OnError("Error writing: another write operation is pending.");
                return;
            }
            ReadyToSend += del;
            // A null result tells AsyncWriteDone that there is no completed write to end yet.
            AsyncWriteDone(null);
        }

        /// <summary>
        /// Each chunk request asks for at most the smaller of the write and read buffer sizes.
        /// Returning null ends the chain and clears ReadyToSend, which lets a new RegisterForWrite
        /// succeed. A failed write ends it the same way, after raising Error.
        /// </summary>
        void AsyncWriteDone(IAsyncResult r)
        {
            try
            {
                // Ends the chunk that has completed; a write that failed throws here.
                if (r != null)
                    theSerialPort.BaseStream.EndWrite(r);
            }
            catch (Exception)
            {
                // Clearing the event on failure is what lets a later RegisterForWrite start again.
                ReadyToSend = null;
                OnError("Error writing to device.");
                if (!theSerialPort.IsOpen)
                {
                    OnDisconnected();
                }
                return;
            }
            // Example: with WriteBuffer 2048 and ReadBuffer 4096, the callback is asked for up to
            // 2048 bytes. In text mode the chunk can grow before it is written: 2048 LF bytes with
            // both SendPer flags set become 4096 bytes. The callback is called directly, on
            // whichever thread finished the previous write.
            byte[] data = ReadyToSend(Math.Min(WriteBuffer,ReadBuffer));
            if (data == null)
            {
                ReadyToSend = null;
                return;
            }
            try
            {
                if (TextMode)
                    ProcessSendData(ref data);
                // AsyncWriteDone is the completion callback, so the next chunk is requested only
                // after this one finishes. Sent counts the chunk when its write starts, not when
                // it completes.
                theSerialPort.BaseStream.BeginWrite(data, 0, data.Length, AsyncWriteDone, null);
                p_Sent += data.Length;
            }
            catch (Exception)
            {
                ReadyToSend = null;
                OnError("Error writing to device.");
                if (!theSerialPort.IsOpen)
                {
                    OnDisconnected();
                }
            }
        }

        /// <summary>
        /// Delegate types for the events above, nested in the class.
        /// </summary>
        public delegate void UARTConnectedDelegate();
        public delegate void UARTDisconnectedDelegate();
        public delegate void UARTErrorDelegate(string message);
        public delegate void UARTDataReceivedDelegate(byte[] data);
        /// <summary>
        /// num is the largest chunk size asked for.
        /// </summary>
        public delegate byte[] UARTReadyToSendDelegate(int num);
    }
}
