/*
 * Drives the UxRT serial link over a real pseudo-terminal. PtyCable opens the master side and
 * hands the slave's path to UxRT as its port name. It logs the reservation calls UxRT makes, while
 * the test reads and writes the master side as the far end of the line. Each test opens the link
 * through Connect, which records Error, Connected and Disconnected events in one list. The test
 * then checks that list, the bytes seen at the far end, and the Sent and Received counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CableInterface.UxRT;
using Xunit;

namespace Tests
{
    // Plays a cable whose serial port is the slave side of a pseudo-terminal; the test is the far
    // end of the line on the master side.
    class PtyCable : UxRTInterface, IDisposable
    {
        /// <summary>
        /// POSIX pseudo-terminal calls from the C library. read and write return a signed byte
        /// count carried as IntPtr.
        /// </summary>
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern int poll(ref PollFd fds, UIntPtr nfds, int timeout);
        struct PollFd { public int fd; public short events; public short revents; }

        const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;
        readonly int master;
        /// <summary>
        /// It is public and writable, so a test can point the cable at a port that does not exist.
        /// </summary>
        public string SlaveName;
        public readonly List<string> Calls = new List<string>();

        public PtyCable()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            // Opening the master, then granting and unlocking it, lets the slave side be opened by
            // its path. The && chain stops at the first failure.
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            SlaveName = Marshal.PtrToStringAnsi(ptsname(master));
        }

        public void getUxRT(Boolean USRT) { Calls.Add("getUxRT " + USRT); }
        /// <summary>
        /// UxRT takes its port name from here, so it opens the pty slave unless a test changed
        /// SlaveName.
        /// </summary>
        public String getCOMPortName(Boolean USRT) { Calls.Add("getCOMPortName " + USRT); return SlaveName; }
        public void releaseUxRT() { Calls.Add("releaseUxRT"); }

        public void Send(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            Assert.Equal(data.Length, (int)write(master, data, (IntPtr)data.Length));
        }

        // Reads what arrives at the far end until the line is quiet for a short while.
        public string Receive()
        {
            StringBuilder text = new StringBuilder();
            byte[] buf = new byte[256];
            PollFd p = new PollFd { fd = master, events = POLLIN };
            // Waits up to 3 seconds for the first bytes and then 300 ms for each later batch, so
            // it returns once the line has been quiet that long. If nothing was sent, it returns
            // an empty string after about 3 seconds. A poll timeout or error, or a read of zero or
            // fewer bytes, ends the loop.
            while (poll(ref p, (UIntPtr)1, text.Length == 0 ? 3000 : 300) > 0 && (p.revents & POLLIN) != 0)
            {
                int n = (int)read(master, buf, (IntPtr)buf.Length);
                if (n <= 0) break;
                text.Append(Encoding.ASCII.GetString(buf, 0, n));
            }
            return text.ToString();
        }

        public void Dispose() { close(master); }
    }

    public class UxRTTests
    {
        // Opens a UART on the pty and connects it; records Error messages and events.
        static UxRT.UxRT Connect(PtyCable cable, List<string> events)
        {
            UxRT.UxRT uxrt = new UxRT.UxRT(cable, false);
            // The Error handler adds under a lock. The tests that check events after background
            // writes read the list under the same lock.
            uxrt.Error += message => { lock (events) events.Add(message); };
            uxrt.Connected += () => events.Add("Connected");
            uxrt.Disconnected += () => events.Add("Disconnected");
            uxrt.Connect();
            return uxrt;
        }

        [Fact]
        public void ConnectAndShutDownReserveAndReleaseThePort()
        {
            List<string> events = new List<string>();
            using (PtyCable cable = new PtyCable())
            {
                UxRT.UxRT uxrt = Connect(cable, events);
                // Both calls carry False, the value given to the constructor.
                Assert.Equal(new[] { "getUxRT False", "getCOMPortName False" }, cable.Calls);
                Assert.Equal(cable.SlaveName, uxrt.DeviceName);
                Assert.True(uxrt.IsConnected);

                uxrt.Disconnect();
                Assert.False(uxrt.IsConnected);
                uxrt.Connect();
                uxrt.ShutDown();
                Assert.False(uxrt.IsConnected);
                Assert.Equal(new[] { "Connected", "Disconnected", "Connected", "Disconnected" }, events);
                Assert.Equal("releaseUxRT", cable.Calls[2]);
            }
        }

        [Fact]
        public void ConnectToAMissingPortRaisesError()
        {
            List<string> events = new List<string>();
            using (PtyCable cable = new PtyCable())
            {
                // The name points nowhere, so opening fails. Connect then raises only Error, never
                // Connected.
                cable.SlaveName = "/dev/no-such-uxrt-port";
                UxRT.UxRT uxrt = Connect(cable, events);
                Assert.False(uxrt.IsConnected);
                Assert.Equal(new[] { "Error opening device" }, events);
            }
        }

        [Fact]
        public void SendConvertsLineEndingsAndCountsTheSentBytes()
        {
            List<string> events = new List<string>();
            using (PtyCable cable = new PtyCable())
            {
                UxRT.UxRT uxrt = Connect(cable, events);
                uxrt.Send(Encoding.ASCII.GetBytes("a\nb"));
                Assert.Equal("a\r\nb", cable.Receive());
                // With SendPerN on, each \n goes out as \r\n. Turning it off sends the same \n as
                // a bare \r.
                uxrt.SendPerN = false;
                uxrt.Send(Encoding.ASCII.GetBytes("a\nb"));
                Assert.Equal("a\rb", cable.Receive());
                // Sent counts bytes after conversion: 4 for a\r\nb plus 3 for a\rb gives 7.
                Assert.Equal(7, uxrt.Sent);
                uxrt.ShutDown();
                Assert.Equal(new[] { "Connected", "Disconnected" }, events);
            }
        }

        [Fact]
        public void SendWhileNotOpenRaisesError()
        {
            List<string> events = new List<string>();
            using (PtyCable cable = new PtyCable())
            {
                UxRT.UxRT uxrt = Connect(cable, events);
                uxrt.Disconnect();
                uxrt.Send(new byte[] { 65 });
                uxrt.RegisterForWrite(num => new byte[] { 66 });
                // Both the plain send and the write registration fail while the port is closed,
                // each with the same error, and nothing is sent. Receive then waits out its
                // 3-second first timeout and finds nothing.
                Assert.Equal(new[] { "Connected", "Disconnected", "Device not open.", "Device not open." }, events);
                Assert.Equal(0, uxrt.Sent);
                Assert.Equal("", cable.Receive());
            }
        }

        [Fact]
        public void ReceivedDataIsConvertedAsExpectPerRAndExpectPerNSay()
        {
            List<string> events = new List<string>();
            using (PtyCable cable = new PtyCable())
            {
                UxRT.UxRT uxrt = Connect(cable, events);
                StringBuilder received = new StringBuilder();
                uxrt.DataReceived += data => { lock (received) received.Append(Encoding.ASCII.GetString(data)); };
                // Clears the buffer and sends from the far end. It then checks up to 100 times, 20
                // ms apart, for the expected length, so a conversion that yields fewer characters
                // fails after about two seconds.
                Func<string, int, string> roundTrip = (text, length) =>
                {
                    lock (received) received.Clear();
                    cable.Send(text);
                    for (int i = 0; i < 100 && received.Length < length; i++) Thread.Sleep(20);
                    lock (received) return received.ToString();
                };

                Assert.Equal("a\rb\n", roundTrip("a\rb\n", 4));
                uxrt.ExpectPerN = false;
                // With ExpectPerN off, a lone \r gains a \n, so a\rb\n arrives as a\r\nb\n.
                Assert.Equal("a\r\nb\n", roundTrip("a\rb\n", 5));
                uxrt.ExpectPerN = true;
                uxrt.ExpectPerR = false;
                // With ExpectPerR off instead, a lone \n gains a \r before it.
                Assert.Equal("a\rb\r\n", roundTrip("a\rb\n", 5));
                // Received counts raw bytes before conversion. Three sends of 4 bytes give 12,
                // though 14 characters were delivered.
                Assert.Equal(12, uxrt.Received);
                uxrt.ShutDown();
            }
        }

        [Fact]
        public void RegisterForWriteSendsChunksUntilNullAndRefusesASecondWrite()
        {
            List<string> events = new List<string>();
            using (PtyCable cable = new PtyCable())
            {
                UxRT.UxRT uxrt = Connect(cable, events);
                Queue<string> chunks = new Queue<string>(new[] { "ab", "c\n" });
                ManualResetEvent done = new ManualResetEvent(false);
                // The callback is called for each chunk until it returns null. Here it runs twice
                // with data and a third time to end the chain, which also sets done.
                uxrt.RegisterForWrite(num =>
                {
                    // a second registration while this one is pending is refused
                    uxrt.RegisterForWrite(n => null);
                    if (chunks.Count == 0)
                    {
                        done.Set();
                        return null;
                    }
                    return Encoding.ASCII.GetBytes(chunks.Dequeue());
                });
                Assert.True(done.WaitOne(5000));
                // The \n in the second chunk goes out as \r\n, so 2 + 3 = 5 bytes reach the far
                // end.
                Assert.Equal("abc\r\n", cable.Receive());
                Assert.Equal(5, uxrt.Sent);
                // Index 1 is the first entry after Connected. Each call of the callback tries a
                // second registration, so more of the same error may follow.
                lock (events) Assert.Equal("Error writing: another write operation is pending.", events[1]);
                uxrt.ShutDown();
            }
        }

        [Fact]
        public void AFailedBackgroundWriteRaisesErrorAndEndsTheChain()
        {
            List<string> events = new List<string>();
            using (PtyCable cable = new PtyCable())
            {
                // the port closes under the chain: the next chunk can't start
                UxRT.UxRT uxrt = Connect(cable, events);
                // This callback closes the port and then returns a byte, so writing that byte
                // fails. Byte 65 never reaches the far end.
                uxrt.RegisterForWrite(num => { uxrt.Disconnect(); return new byte[] { 65 }; });
                uxrt.Connect();
                Queue<byte[]> chunks = new Queue<byte[]>(new[] { new byte[] { 66 } });
                uxrt.RegisterForWrite(num => chunks.Count > 0 ? chunks.Dequeue() : null);
                Assert.Equal("B", cable.Receive());
                // The first chain's error and its second Disconnected are listed before the
                // reconnect's Connected.
                lock (events) Assert.Equal(new[] { "Connected", "Disconnected", "Error writing to device.", "Disconnected", "Connected" }, events);
                uxrt.ShutDown();
            }

            // the far end hangs up: the chunk that was started fails
            List<string> hungUp = new List<string>();
            PtyCable gone = new PtyCable();
            UxRT.UxRT second = Connect(gone, hungUp);
            // The master is closed before any write, so the slave's write fails.
            gone.Dispose();
            second.RegisterForWrite(num => new byte[] { 67 });
            for (int i = 0; i < 100 && hungUp.Count < 2; i++) Thread.Sleep(20);
            second.RegisterForWrite(num => null);
            // The null registration adds no event, and exactly one write error is recorded.
            lock (hungUp) Assert.Equal(new[] { "Connected", "Error writing to device." }, hungUp);
            second.ShutDown();
        }

        [Fact]
        public void InvalidSettingsRaiseErrorAndKeepThePreviousValue()
        {
            List<string> events = new List<string>();
            using (PtyCable cable = new PtyCable())
            {
                UxRT.UxRT uxrt = Connect(cable, events);
                uxrt.BaudRate = 57600;
                uxrt.StopBitNum = 2;
                // A baud rate of 0 and three stop bits are rejected. Each raises Error and leaves
                // the earlier 57600 and 2 in place.
                uxrt.BaudRate = 0;
                uxrt.StopBitNum = 3;
                Assert.Equal(57600, uxrt.BaudRate);
                Assert.Equal(2, uxrt.StopBitNum);
                Assert.Equal(new[] { "Connected", "Error setting baud rate.", "Error setting stop bit number." }, events);
                uxrt.ShutDown();
            }
        }
    }
}
