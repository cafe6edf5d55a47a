/*
 * Checks the cable's overlapped write against the simulated device. A write does nothing until
 * StartIO, and WaitForIO blocks until the write ends. The written data comes back on bulk endpoint
 * 0x81. Unplugging the cable before starting makes both calls throw.
 */
using System.Text;
using CableInterface.Serial;
using CableInterface.Serial.BitBang;
using PnPMessage;
using Teltarex;
using Xunit;
using ZalteFen;

namespace Tests
{
    [Collection("SimulatedCable")]
    public class TeltarexTests
    {
        [Fact]
        public void OverlappedWriteReachesTheCable()
        {
            byte[] data = Encoding.ASCII.GetBytes("bit-bang pattern");
            using (ZalteFenDevice device = ZalteFenTests.Open())
            {
                OverlappedWrite write = new TeltarexCable(device).write(data, 115200);
                Assert.False(write.Started);
                write.StartIO();
                write.WaitForIO();

                Assert.True(write.Started);
                Assert.True(write.Complete);
                Assert.Equal(data.Length, write.BytesTransferred);
                Assert.True(write.IOEnd >= write.IOStart);
                // The simulated device loops bulk output back, so the written bytes can be read
                // back unchanged from the IN endpoint.
                Assert.Equal(data, ZalteFenTests.ReadBulk(device, 0x81));
            }
        }

        [Fact]
        public void WriteOnAnUnpluggedCableThrowsCableException()
        {
            using (ZalteFenDevice device = ZalteFenTests.Open())
            {
                OverlappedWrite write = new TeltarexCable(device).write(new byte[] { 1, 2, 3 }, 9600);
                // The cable is unplugged after the write object exists but before StartIO.
                // Complete stays false afterwards.
                SimulatedCable.Unplug();
                Assert.Throws<CableException>(() => write.StartIO());
                Assert.Throws<CableException>(() => write.WaitForIO());
                Assert.False(write.Complete);
            }
        }
    }
}
