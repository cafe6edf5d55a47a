/*
 * Exercises the USB device layer against the simulated cable. It covers listing the device and
 * reading its descriptors, opening it, switching alternate settings, and control, bulk and
 * interrupt transfers. It also covers unplugging, port reset and close. FirstItem, Open, Request,
 * Run, ReadBulk and WriteBulk are shared helpers, and the cable tests also use Open and ReadBulk.
 * Every transfer follows the same order: BeginTransfer, wait on the transfer's CompletionEvent,
 * FinishTransfer, then read its state and byte count.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using PnPMessage;
using Xunit;
using ZalteFen;

namespace Tests
{
	// The simulated cable's state is per process, so these tests run one at a time.
	[Collection("SimulatedCable")]
	public class ZalteFenTests
	{
		internal static ZalteFenDeviceListItem FirstItem()
		{
			// Lists devices for the simulated driver's GUID and requires exactly one, so each test
			// finds the same cable.
			ZalteFenDeviceList list = new ZalteFenDeviceList(SimulatedCable.DriverGuid);
			Assert.Equal(1, list.Count);
			return list[0];
		}

		internal static ZalteFenDevice Open()
		{
			return new ZalteFenDevice(FirstItem(), new PnPMessageHandler());
		}

		/// <summary>
		/// Builds a standard device-to-host request addressed to the device on endpoint 0. Callers
		/// set the request number and value.
		/// </summary>
		static ZalteFenTransfer Request(byte bRequest, ushort wValue, ushort wIndex)
		{
			ZalteFenTransfer t = new ZalteFenTransfer();
			t.SetupPacket.Direction = USBTransferDirection.DeviceToHost;
			t.SetupPacket.RequestType = USBRequestType.Standard;
			t.SetupPacket.Recipient = Recipient.Device;
			t.SetupPacket.bRequest = bRequest;
			t.SetupPacket.wValue = wValue;
			t.SetupPacket.wIndex = wIndex;
			t.EndpointAddress = 0;
			return t;
		}

		// Runs one transfer on an endpoint to its end; returns the bytes transferred.
		internal static int Run(ZalteFenEndpoint ep, byte[] data, ZalteFenTransfer t)
		{
			// FinishTransfer must follow the completion event, and only then are TransferredBytes
			// and the final state read. A one-second wait that times out fails the test.
			Assert.True(ep.BeginTransfer(data, 0, data.Length, t));
			Assert.True(t.CompletionEvent.WaitOne(1000));
			ep.FinishTransfer(t);
			return t.TransferredBytes;
		}

		internal static byte[] ReadBulk(ZalteFenDevice device, byte address)
		{
			// 64 bytes is room for one read. Only the n bytes transferred are returned, so an
			// empty loopback queue gives an empty array.
			byte[] data = new byte[64];
			using (ZalteFenTransfer t = new ZalteFenTransfer())
			{
				t.EndpointAddress = address;
				int n = Run(device[address, USBEndpointDirection.IN], data, t);
				Assert.Equal(USBTransferState.Completed, t.TransferState);
				return data.AsSpan(0, n).ToArray();
			}
		}

		static void WriteBulk(ZalteFenDevice device, byte address, string text)
		{
			using (ZalteFenTransfer t = new ZalteFenTransfer())
			{
				t.EndpointAddress = address;
				Assert.Equal(text.Length, Run(device[address, USBEndpointDirection.OUT], Encoding.ASCII.GetBytes(text), t));
			}
		}

		[Fact]
		public void ListsTheCableWithDescriptorsStringsAndAlternateSettings()
		{
			ZalteFenDeviceListItem item = FirstItem();
			Assert.Equal(SimulatedCable.DriverGuid, item.DriverGuid);
			Assert.Equal(64, item.DeviceDescriptor.bMaxPacketSize0);
			Assert.Equal(0x1234, item.DeviceDescriptor.idVendor);
			Assert.Equal(76, item.ConfigurationDescriptor.wTotalLength);
			Assert.Equal("Teltarex", item.ManufacturerName);
			Assert.Equal("USB test cable (simulated)", item.ProductName);
			Assert.Equal("SIM0001", item.SerialNumber);
			Assert.Equal("Bit-bang and serial", item.ConfigurationDescription);
			Assert.Equal("Simulated Teltarex USB test cable", item.FriendlyName);
			Assert.False(item.IsRemoteWakeupCapable);
			Assert.True(item.IsHighSpeed);
			Assert.True(item.IsSelfPowered);

			// Endpoints are found either by position, as item[setting][index], or by endpoint
			// number and direction. A position or setting past the end gives null.
			Assert.Equal(2, item.AlternateSettingCount);
			Assert.Equal("n.a.", item[0].Description);
			Assert.Equal(USBEndpointType.Interrupt, item[0][3].Type);
			Assert.Equal(USBEndpointType.Bulk, item[0][0x01, USBEndpointDirection.OUT].Type);
			Assert.Equal(0x81, item[0][0x01, USBEndpointDirection.IN].Descriptor.bEndpointAddress);
			Assert.Null(item[0][4]);
			Assert.Equal("High-speed streaming", item[1].Description);
			Assert.Equal(USBEndpointType.Isochronous, item[1][2].Type);
			Assert.Null(item[2]);

			// An unknown driver GUID lists no devices.
			Assert.Equal(0, new ZalteFenDeviceList(Guid.NewGuid()).Count);
		}

		[Fact]
		public void OpeningMakesTheControlEndpointAndOneObjectPerEndpoint()
		{
			using (ZalteFenDevice device = Open())
			{
				Assert.True(device.DriverVersion >= 0x20000);
				Assert.Equal(0, device.AlternateSetting);
				Assert.Equal(0, device.ControlEndpoint.Descriptor.bEndpointAddress);
				Assert.Equal(64, device.ControlEndpoint.Descriptor.wMaxPacketSize);
				// The control endpoint is not one of the four counted endpoints. Unlike the list
				// item, the open device throws for a position or address it lacks, such as 0x83,
				// which exists only in alternate setting 1.
				Assert.Equal(4, device.EndpointCount);
				Assert.IsType<ZalteFenBulkEndpoint>(device[0]);
				Assert.IsType<ZalteFenBulkEndpoint>(device[0x81, USBEndpointDirection.IN]);
				Assert.IsType<ZalteFenInterruptEndpoint>(device[3]);
				Assert.Equal(USBEndpointDirection.IN, device[3].Direction);
				Assert.Throws<ZalteFenDeviceException>(() => device[4]);
				Assert.Throws<ZalteFenDeviceException>(() => device[0x83, USBEndpointDirection.IN]);
			}
		}

		[Fact]
		public void ReadsLanguageIdsAndStringDescriptors()
		{
			using (ZalteFenDevice device = Open())
			{
				Assert.Equal(new ushort[] { 0x0409 }, device.GetLanguageIds());
				Assert.Equal("SIM0001", device.GetStringDescriptor(3, 0x0409));
				Assert.Null(device.GetStringDescriptor(0, 0x0409));
				// a request the device refuses gives null too
				Assert.Null(device.GetStringDescriptor(9, 0x0409));
			}
		}

		[Fact]
		public void SwitchingTheAlternateSettingRebuildsTheEndpoints()
		{
			using (ZalteFenDevice device = Open())
			{
				device.AlternateSetting = 1;
				Assert.Equal(1, device.AlternateSetting);
				Assert.Equal("High-speed streaming", device.CurrentInterfaceDescription);
				// Setting 1 has three endpoints with different types and packet sizes. Setting it
				// back to 0 restores four.
				Assert.Equal(3, device.EndpointCount);
				Assert.IsType<ZalteFenIsochronousEndpoint>(device[2]);
				Assert.Equal(512, device[0].Descriptor.wMaxPacketSize);

				device.AlternateSetting = 0;
				Assert.Equal(4, device.EndpointCount);
				Assert.IsType<ZalteFenInterruptEndpoint>(device[2]);
			}
		}

		[Fact]
		public void AlternateSettingTheDriverRefusesThrowsAndKeepsTheEndpoints()
		{
			using (ZalteFenDevice device = Open())
			{
				// A refused value throws, and both the setting and the endpoint list stay as they
				// were.
				Assert.Throws<ZalteFenDeviceException>(() => device.AlternateSetting = 7);
				Assert.Equal(0, device.AlternateSetting);
				Assert.Equal(4, device.EndpointCount);
			}
		}

		[Fact]
		public void ControlTransfersReadTheDescriptors()
		{
			using (ZalteFenDevice device = Open())
			using (ZalteFenTransfer t = Request(6, 0x100, 0))
			{
				byte[] data = new byte[20];
				// Under the USB standard, request 6 with wValue 0x100 asks for the 18-byte device
				// descriptor. It is read into the buffer at offset 2, and the transfer is still
				// Pending right after it starts.
				Assert.True(device.ControlEndpoint.BeginTransfer(data, 2, 18, t));
				Assert.Equal(USBTransferState.Pending, t.TransferState);
				Assert.True(t.CompletionEvent.WaitOne(1000));
				device.ControlEndpoint.FinishTransfer(t);
				Assert.Equal(USBTransferState.Completed, t.TransferState);
				Assert.Equal(18, t.TransferredBytes);
				// The descriptor's first two bytes, its length 18 and type 1, landed at offsets 2
				// and 3.
				Assert.Equal(new byte[] { 18, 1 }, data.AsSpan(2, 2).ToArray());

				// the same transfer object again, on a buffer the caller pinned
				t.SetupPacket.wValue = 0x200;
				GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
				// This overload takes a handle the caller pinned. The handle is freed only after
				// FinishTransfer, so the buffer stays pinned for the whole transfer.
				Assert.True(device.ControlEndpoint.BeginTransfer(data, 0, 9, t, pin));
				Assert.True(t.CompletionEvent.WaitOne(1000));
				device.ControlEndpoint.FinishTransfer(t);
				pin.Free();
				Assert.Equal(9, t.TransferredBytes);
				// Only the first 9 bytes of the configuration descriptor are requested. Its third
				// byte holds the total length 76 that the list item reports.
				Assert.Equal(new byte[] { 9, 2, 76 }, data.AsSpan(0, 3).ToArray());
			}
		}

		[Fact]
		public void ControlRequestTheDeviceRefusesEndsInError()
		{
			using (ZalteFenDevice device = Open())
			using (ZalteFenTransfer t = Request(0x33, 0, 0))
			{
				// The device refuses this request without an exception. The transfer ends in Error
				// with a nonzero status and no bytes.
				Run(device.ControlEndpoint, new byte[8], t);
				Assert.Equal(USBTransferState.Error, t.TransferState);
				Assert.NotEqual(0u, t.NtStatus);
				Assert.Equal(0, t.TransferredBytes);
			}
		}

		[Fact]
		public void ControlTransferWithBadArgumentsThrows()
		{
			using (ZalteFenDevice device = Open())
			using (ZalteFenTransfer t = Request(6, 0x100, 0))
			{
				ZalteFenControlEndpoint ep = device.ControlEndpoint;
				// A negative offset, an offset plus count past the end (4 + 18 > 18), and a null
				// transfer throw the standard argument exceptions. A null buffer, finishing a
				// transfer never started, or an address other than the endpoint's throws the
				// transfer exception, and the refused start leaves the transfer NotStarted.
				Assert.Throws<ArgumentOutOfRangeException>(() => ep.BeginTransfer(new byte[18], -1, 18, t));
				Assert.Throws<ArgumentException>(() => ep.BeginTransfer(new byte[18], 4, 18, t));
				Assert.Throws<ArgumentNullException>(() => ep.BeginTransfer(new byte[18], 0, 18, null));
				Assert.Throws<ZalteFenTransferException>(() => ep.BeginTransfer(null, 0, 0, t));
				Assert.Throws<ZalteFenTransferException>(() => ep.FinishTransfer(t));
				t.EndpointAddress = 0x81;
				Assert.Throws<ZalteFenTransferException>(() => ep.BeginTransfer(new byte[18], 0, 18, t));
				Assert.Equal(USBTransferState.NotStarted, t.TransferState);
			}
		}

		[Fact]
		public void BulkAndInterruptTransfersLoopBack()
		{
			using (ZalteFenDevice device = Open())
			{
				// Data written to OUT endpoints 0x01 and 0x02 is read back from 0x81 and 0x82,
				// each from its own queue. A second read of an emptied queue returns nothing.
				WriteBulk(device, 0x01, "bulk data");
				WriteBulk(device, 0x02, "irq");
				Assert.Equal("irq", Encoding.ASCII.GetString(ReadBulk(device, 0x82)));
				Assert.Equal("bulk data", Encoding.ASCII.GetString(ReadBulk(device, 0x81)));
				Assert.Empty(ReadBulk(device, 0x81));

				// a transfer addressed to another endpoint is refused
				using (ZalteFenTransfer t = new ZalteFenTransfer())
				{
					t.EndpointAddress = 0x02;
					// Position 0 is endpoint 0x01, so a transfer addressed to 0x02 is refused.
					Assert.Throws<ZalteFenTransferException>(() => device[0].BeginTransfer(new byte[1], 0, 1, t));
				}
			}
		}

		[Fact]
		public void IsochronousEndpointRefusesTransfers()
		{
			using (ZalteFenDevice device = Open())
			using (ZalteFenTransfer t = new ZalteFenTransfer())
			{
				device.AlternateSetting = 1;
				ZalteFenEndpoint ep = device[0x83, USBEndpointDirection.IN];
				t.EndpointAddress = 0x83;
				// Both starting and finishing throw an endpoint exception. The setting is put back
				// to 0 before the device is disposed.
				Assert.Throws<ZalteFenEndpointException>(() => ep.BeginTransfer(new byte[8], 0, 8, t));
				Assert.Throws<ZalteFenEndpointException>(() => ep.FinishTransfer(t));
				device.AlternateSetting = 0;
			}
		}

		[Fact]
		public void ResettingOrCyclingThePortResetsTheCable()
		{
			using (ZalteFenDevice device = Open())
			{
				WriteBulk(device, 0x01, "lost");
				// Reset and cycle each return true and discard the data queued by the write before
				// them.
				Assert.True(device.ResetParentPort());
				Assert.Empty(ReadBulk(device, 0x81));
				WriteBulk(device, 0x01, "lost");
				Assert.True(device.CyclePort());
				Assert.Empty(ReadBulk(device, 0x81));
			}
		}

		[Fact]
		public void UnpluggingRaisesDeviceRemoved()
		{
			// one handler reports for both devices; each device only takes its own handle's event
			PnPMessageHandler handler = new PnPMessageHandler();
			ZalteFenDevice device = new ZalteFenDevice(FirstItem(), handler);
			using (ZalteFenDevice other = new ZalteFenDevice(FirstItem(), handler))
			{
				int removed = 0;
				device.DeviceRemoved += (sender, e) => { Assert.Same(device, sender); removed++; };
				Assert.False(device.IsRemoved);

				SimulatedCable.Unplug();
				// Unplugging raises the event once for this device, and both devices that share
				// the handler are marked removed.
				Assert.Equal(1, removed);
				Assert.True(device.IsRemoved);
				Assert.True(other.IsRemoved);
				Assert.False(device.ResetParentPort());
				using (ZalteFenTransfer t = new ZalteFenTransfer())
				{
					t.EndpointAddress = 0x01;
					// On a removed device, BeginTransfer returns false and marks the transfer
					// Error instead of throwing. ResetParentPort also returns false.
					Assert.False(device[0].BeginTransfer(new byte[1], 0, 1, t));
					Assert.Equal(USBTransferState.Error, t.TransferState);
				}
			}
			device.Close();

			// the cable is found again
			using (ZalteFenDevice again = Open())
			{
				Assert.False(again.IsRemoved);
				Assert.True(again.CyclePort());
			}
		}

		[Fact]
		public void ClosingFinishesPendingTransfersAndDisposesTheDevice()
		{
			ZalteFenDevice device = Open();
			ZalteFenEndpoint ep = device[0x01, USBEndpointDirection.OUT];
			ZalteFenTransfer t = new ZalteFenTransfer();
			t.EndpointAddress = 0x01;
			Assert.True(ep.BeginTransfer(new byte[5], 0, 5, t));

			// Close completes the pending 5-byte write, so its state and count are final
			// afterwards.
			device.Close();
			Assert.Equal(USBTransferState.Completed, t.TransferState);
			Assert.Equal(5, t.TransferredBytes);
			t.Dispose();

			Assert.Throws<ObjectDisposedException>(() => device.EndpointCount);
			Assert.Throws<ObjectDisposedException>(() => device.ControlEndpoint);
			Assert.Throws<ObjectDisposedException>(() => device.ResetParentPort());
			Assert.Throws<ObjectDisposedException>(() => device.GetLanguageIds());
			// the endpoint objects outlive the device, but cannot start transfers
			using (ZalteFenTransfer next = new ZalteFenTransfer())
			{
				next.EndpointAddress = 0x01;
				Assert.Throws<ObjectDisposedException>(() => ep.BeginTransfer(new byte[1], 0, 1, next));
			}

			// the PnP handler it registered with no longer holds the closed device
			PnPMessageHandler handler = new PnPMessageHandler();
			// OpenAndClose holds the device only in its own frame and is never inlined, so no
			// local here keeps the device alive. The collection can then free it only if the
			// handler dropped its reference. KeepAlive keeps the handler reachable through the
			// collection, so a collected handler cannot make the check pass.
			WeakReference closed = OpenAndClose(handler);
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.False(closed.IsAlive);
			GC.KeepAlive(handler);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		static WeakReference OpenAndClose(PnPMessageHandler handler)
		{
			ZalteFenDevice device = new ZalteFenDevice(FirstItem(), handler);
			device.Close();
			return new WeakReference(device);
		}

		[Fact]
		public void DescriptorsDescribeThemselves()
		{
			ZalteFenDeviceListItem item = FirstItem();
			string cfg = item.ConfigurationDescriptor.ToString();
			// ToString pads field names to a column and prints bmAttributes and the endpoint
			// address in hex and lengths in decimal.
			Assert.Contains("-wTotalLength       : 76", cfg);
			Assert.Contains("-bmAttributes       : 0x80", cfg);
			string ep = item[0][1].Descriptor.ToString();
			Assert.Contains("-bEndpointAddress: 0x81", ep);
			Assert.Contains("-wMaxPacketSize  : 64", ep);
		}
	}
}
