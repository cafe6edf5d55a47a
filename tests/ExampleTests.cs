/*
 * Runs the Example program's entry point against a pseudo-terminal that plays the far end of the
 * serial line. It captures what the program prints to the console and checks the cable details and
 * the echoed text in that output.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests
{
    [Collection("SimulatedCable")]
    public class ExampleTests
    {
        [Fact]
        public void ExampleWritesThroughTheCableAndEchoesOverTheSerialPort()
        {
            using (PtyCable farEnd = new PtyCable())
            {
                StringWriter output = new StringWriter();
                TextWriter console = Console.Out;
                Console.SetOut(output);
                MethodInfo main = Assembly.Load(new AssemblyName("Example")).EntryPoint;
                // The entry point gets the pty slave path and the text to send. It runs on its own
                // thread, so this thread is free to answer as the far end.
                Thread example = new Thread(() => main.Invoke(null, new object[] { new[] { farEnd.SlaveName, "hello" } }));
                example.Start();
                // the far end echoes what the example sends
                farEnd.Send(farEnd.Receive());
                example.Join();
                Console.SetOut(console);

                string text = output.ToString();
                Assert.Contains("Teltarex: USB test cable (simulated), serial number SIM0001", text);
                Assert.Contains("alternate setting 1: endpoint 0x83, Isochronous IN", text);
                Assert.Contains("Written through the cable: 5 bytes", text);
                // The doubled backslashes match a printed backslash-r-backslash-n sequence of
                // characters, not a real line break.
                Assert.Contains("Received back: hello\\r\\n", text);
            }
        }
    }
}
