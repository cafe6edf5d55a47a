// Example: lists the devices of the Belvavio driver, writes <text> through a Teltarex cable on the
// first one, then sends <text> over a UxRT on <serial port> and prints what comes back.
// Usage: dotnet run --project example -- <serial port> <text>
using System;
using System.Text;
using System.Threading;
using CableInterface.Serial.BitBang;
using CableInterface.UxRT;
using PnPMessage;
using Teltarex;
using ZalteFen;

namespace Example
{
	// Plays the part of a cable whose UART is the given serial port.
	class SerialPortCable : UxRTInterface
	{
		private string portName;

		public SerialPortCable(string portName)
		{
			this.portName = portName;
		}

		public void getUxRT(bool USRT)
		{
		}

		public string getCOMPortName(bool USRT)
		{
			return portName;
		}

		public void releaseUxRT()
		{
		}
	}

	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("Usage: dotnet run --project example -- <serial port> <text>");
				return 2;
			}
			byte[] text = Encoding.UTF8.GetBytes(args[1]);

			// The devices of the driver (here the stand-in's simulated cable)
			ZalteFenDeviceList list = new ZalteFenDeviceList(SimulatedCable.DriverGuid);
			for (int i = 0; i < list.Count; i++)
			{
				ZalteFenDeviceListItem item = list[i];
				Console.WriteLine("{0}: {1}, serial number {2}", item.ManufacturerName, item.ProductName, item.SerialNumber);
				for (byte setting = 0; setting < item.AlternateSettingCount; setting++)
				{
					for (int e = 0; item[setting][e] != null; e++)
					{
						ZalteFenEndpointListItem ep = item[setting][e];
						Console.WriteLine("  alternate setting {0}: endpoint 0x{1:x2}, {2} {3}", setting,
							ep.Descriptor.bEndpointAddress, ep.Type, ep.Direction);
					}
				}
			}
			if (list.Count == 0)
			{
				Console.WriteLine("No device found.");
				return 1;
			}

			// An overlapped write through a Teltarex cable on the first device
			using (ZalteFenDevice device = new ZalteFenDevice(list[0], new PnPMessageHandler()))
			{
				OverlappedWrite write = new TeltarexCable(device).write(text, 9600);
				write.StartIO();
				write.WaitForIO();
				Console.WriteLine("Written through the cable: {0} bytes", write.BytesTransferred);
			}

			// The text and a line break over the serial port, in text mode
			StringBuilder received = new StringBuilder();
			UxRT.UxRT uxrt = new UxRT.UxRT(new SerialPortCable(args[0]), false);
			uxrt.Error += message => Console.WriteLine("Error: " + message);
			uxrt.DataReceived += data => { lock (received) received.Append(Encoding.UTF8.GetString(data)); };
			uxrt.Connect();
			uxrt.Send(Encoding.UTF8.GetBytes(args[1] + "\n"));
			Thread.Sleep(1000);
			uxrt.ShutDown();
			lock (received)
			{
				Console.WriteLine("Received back: " + received.ToString().Replace("\r", "\\r").Replace("\n", "\\n"));
			}
			return 0;
		}
	}
}
