/*
 * Checks that the three connectors pass each call through to whatever bitstream or graph is
 * connected, and drop it when nothing is. One Recorder stands in for every kind of target. It logs
 * each call it gets as a short string. Each test connects the Recorder, drives the connector, and
 * then compares the log with the exact calls expected, in order.
 */
using System.Collections.Generic;
using System.Threading;
using CableInterface.Serial;
using Xunit;

namespace Tests {
	public class CableInterfaceTests {
		// Plays the caller's bitstream and graph: records every call it receives.
		class Recorder : OutputBitstream, InputBitstream, Graph {
			public List<string> calls = new List<string>();
			/// <summary>
			/// fetch ignores the requested count and returns this same array. That lets Assert.Same
			/// show that the connector hands the array back as it is. The array's length, 3, is
			/// what getLength reports.
			/// </summary>
			public bit[] bits = { bit.one, bit.zero, bit.err };
			public bit[] fetch(int num) { calls.Add("fetch " + num); return bits; }
			public int getLength() { return bits.Length; }
			public void putBits(bit[] data) { calls.Add("putBits " + data.Length); }
			public void refresh(line theLine, outputPair[] pattern) { calls.Add("refresh " + theLine + " " + pattern.Length); }
			public void refresh(line theLine, int length) { calls.Add("refresh " + theLine + " " + length); }
			public void extendTo(long time) { calls.Add("extendTo " + time); }
			public void shutDown() { calls.Add("shutDown"); }
			public void disable() { calls.Add("disable"); }
			public void enable() { calls.Add("enable"); }
		}

		[Fact]
		public void OutputConnectorForwardsToConnectedBitstreamOnly() {
			Recorder source = new Recorder();
			OutputConnector connector = new OutputConnector();
			connector.connectOutputBitstream(source);
			Assert.Same(source.bits, connector.fetch(3));
			Assert.Equal(3, connector.getLength());
			Assert.Equal(new[] { "fetch 3" }, source.calls);

			connector.disconnectOutputBitstream();
			// Once disconnected, the connector answers with an empty array and length 0. It never
			// reaches the recorder, whose log still holds its single call.
			Assert.Empty(connector.fetch(3));
			Assert.Equal(0, connector.getLength());
			Assert.Single(source.calls);
		}

		[Fact]
		public void InputConnectorForwardsBitsOrDropsThem() {
			Recorder sink = new Recorder();
			InputConnector connector = new InputConnector();
			connector.putBits(new bit[] { bit.one });
			connector.connectInputBitstream(sink);
			connector.putBits(new bit[] { bit.one, bit.zero });
			connector.disconnectInputBitstream();
			connector.putBits(new bit[] { bit.zero });
			// Only the call made while connected arrives. The call before connecting and the one
			// after disconnecting are dropped.
			Assert.Equal(new[] { "putBits 2" }, sink.calls);

			// a receiver that another thread disconnects meanwhile is either called or skipped
			Recorder other = new Recorder();
			Thread swapper = new Thread(() => {
				for (int i = 0; i < 5000000; i++) {
					connector.connectInputBitstream(other);
					connector.disconnectInputBitstream();
				}
			});
			swapper.Start();
			// The main thread keeps sending empty arrays until the swapper's five million connect
			// and disconnect cycles end. The test fails only if one of those calls throws.
			while (swapper.IsAlive) {
				connector.putBits(new bit[0]);
			}
		}

		[Fact]
		public void GraphConnectorForwardsEachCallToConnectedGraphOnly() {
			Recorder graph = new Recorder();
			GraphConnector connector = new GraphConnector();
			connector.refresh(line.DO, 5);
			connector.connectGraph(graph);
			connector.refresh(line.CLK, new outputPair[] { new outputPair(7, bit.one) });
			connector.refresh(line.DI, 4);
			connector.extendTo(99);
			connector.disable();
			connector.enable();
			connector.shutDown();
			connector.disconnectGraph();
			connector.extendTo(5);
			connector.shutDown();
			// The refresh before connecting and the two calls after disconnecting are missing. The
			// pattern overload is logged with its array's length, 1.
			Assert.Equal(new[] { "refresh CLK 1", "refresh DI 4", "extendTo 99", "disable", "enable", "shutDown" }, graph.calls);
		}
	}
}
