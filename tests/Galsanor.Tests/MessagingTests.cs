/*
 * Runs two message exchangers over a real loopback TCP connection and checks requests with
 * responses, callbacks, channel failures and the byte-level framing. The constructor pairs the
 * client `near` with the accepted socket `far`, so every test has both ends of one live
 * connection. Tests either drive both sides through exchangers, or write hand-built frames into
 * `near` and watch what the exchanger on `far` delivers. `Frame` builds those frames by letting an
 * exchanger write into a memory stream, so the bytes always match the real wire format.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Galsanor.Messaging;
using Xunit;

namespace Galsanor.Tests {
	[Serializable] public class PingRequest : Request { public int N; }
	[Serializable] public class PongResponse : Response { public int N; }
	[Serializable] public class NoteCallback : Callback { public string Text; }
	[Serializable] public class Parcel {
		public static bool Restored;
		/// <summary>
		/// Sets a static flag, so any deserialization of a `Parcel` anywhere in the run leaves
		/// `Restored` true.
		/// </summary>
		[System.Runtime.Serialization.OnDeserialized] void restored(System.Runtime.Serialization.StreamingContext c) { Restored = true; }
	}
	/// <summary>
	/// Carries a non-message object inside a callback, so a receiver that restores the whole graph
	/// would run `Parcel`'s deserialization hook.
	/// </summary>
	[Serializable] public class ParcelCallback : Callback { public object Load = new Parcel(); }

	public class MessagingTests : IDisposable {
		/// <summary>
		/// Port 0 lets the OS pick a free port; the constructor reads it back from `LocalEndpoint`.
		/// </summary>
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		readonly TcpClient near = new TcpClient();
		readonly TcpClient far;

		public MessagingTests() {
			listener.Start();
			near.Connect(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port);
			// Accepts after `Connect`, which the listener backlog allows on one thread, so the
			// constructor never blocks on itself.
			far = listener.AcceptTcpClient();
		}

		public void Dispose() { near.Close(); far.Close(); listener.Stop(); }

		static MessageExchanger Exchanger(string name, Stream s) => new MessageExchanger(name, s, new BinaryFormatterSerializer());

		// A valid frame as the exchanger itself writes it.
		static byte[] Frame(Message m) {
			var ms = new MemoryStream();
			var mx = Exchanger("frame", ms);
			// A response frame needs a request to answer, so a throwaway `PingRequest` and result
			// 0 are passed.
			if (m is Callback cb) mx.DoCallback(cb); else mx.Respond(new PingRequest(), (Response) m, 0);
			return ms.ToArray();
		}

		MessageExchanger Receiver(Action<string> onNote) {
			var rx = Exchanger("rx", far.GetStream());
			// Any callback other than `NoteCallback` would throw in this cast, so receivers built
			// here expect note callbacks only.
			rx.OnCallback = (mx, cb) => onNote(((NoteCallback) cb).Text);
			rx.Start();
			return rx;
		}

		[Fact]
		public void RequestIsAnsweredAndCallbackArrives() {
			var server = Exchanger("server", far.GetStream());
			server.OnRequest = (mx, req) => {
				// The callback goes out before the response, so the client has already set `note`
				// when `Request` returns and the assert on it can't race.
				mx.DoCallback(new NoteCallback { Text = "working" });
				// Result 7 and message "done" come back on the response object, as the asserts
				// show.
				mx.Respond(req, new PongResponse { N = ((PingRequest) req).N + 1 }, 7, "done");
			};
			string note = null;
			var client = Exchanger("client", near.GetStream());
			client.OnCallback = (mx, cb) => note = ((NoteCallback) cb).Text;
			server.Start();
			client.Start();

			var resp = (PongResponse) client.Request(new PingRequest { N = 41 }, 5000);
			Assert.Equal(42, resp.N);
			Assert.Equal(7, resp.Result);
			Assert.Equal("done", resp.Message);
			Assert.Equal("working", note);
			client.Stop();
			server.Stop();
		}

		[Fact]
		public void FramingSkipsGarbageDropsBadCrcAndReassemblesSplitFrames() {
			var got = new System.Collections.Concurrent.BlockingCollection<string>();
			var rx = Receiver(t => got.Add(t));
			var s = near.GetStream();

			byte[] garbage = { 1, 2, 3, (byte) '!', (byte) 'M', 9 };
			// Stray bytes ahead of a frame must be skipped while the receiver searches for the
			// next frame start.
			s.Write(garbage, 0, garbage.Length);
			byte[] first = Frame(new NoteCallback { Text = "after garbage" });
			s.Write(first, 0, first.Length);
			Assert.True(got.TryTake(out string t1, 5000));
			Assert.Equal("after garbage", t1);

			byte[] bad = Frame(new NoteCallback { Text = "bad crc" });
			// Flips one byte of the first frame so its check fails; the good frame sent right
			// behind it in the same write must still arrive.
			bad[8] ^= 0xFF;
			byte[] good = Frame(new NoteCallback { Text = "good" });
			var both = new byte[bad.Length + good.Length];
			bad.CopyTo(both, 0);
			good.CopyTo(both, bad.Length);
			s.Write(both, 0, both.Length);
			Assert.True(got.TryTake(out string t2, 5000));
			Assert.Equal("good", t2);

			byte[] split = Frame(new NoteCallback { Text = "split" });
			foreach (int[] part in new[] { new[] { 0, 10 }, new[] { 10, 20 } }) {
				// Writes bytes 0–9, then (offset 10, count 20) bytes 10–29, then the rest from 30;
				// after each partial write nothing may be delivered yet.
				s.Write(split, part[0], part[1]);
				Thread.Sleep(100);
				Assert.Empty(got);
			}
			s.Write(split, 30, split.Length - 30);
			Assert.True(got.TryTake(out string t3, 5000));
			Assert.Equal("split", t3);

			// A read that ends inside the next frame's marker.
			byte[] cut = Frame(new NoteCallback { Text = "cut marker" });
			// Two junk bytes, then only the first two bytes of the frame, so the read stops
			// partway into the frame start.
			s.Write(new byte[] { 7, 7, cut[0], cut[1] }, 0, 4);
			Thread.Sleep(100);
			s.Write(cut, 2, cut.Length - 2);
			Assert.True(got.TryTake(out string t4, 5000));
			Assert.Equal("cut marker", t4);
			rx.Stop();
		}

		[Fact]
		public void PeerClosingRaisesChannelFailure() {
			var failed = new ManualResetEvent(false);
			var rx = Exchanger("rx", far.GetStream());
			rx.OnChannelFailure = mx => failed.Set();
			rx.Start();
			// Closing the client end makes reads on `far` end, which must raise `OnChannelFailure`
			// and not leave the loop hanging.
			near.Close();
			Assert.True(failed.WaitOne(5000));
		}

		[Fact]
		public void OnlyMessageTypesAreRestoredFromAFrame() {
			var ended = new ManualResetEvent(false);
			var rx = Exchanger("rx", far.GetStream());
			// Either outcome ends the wait; the test only cares that the `Parcel` inside was never
			// deserialized.
			rx.OnCallback = (mx, cb) => ended.Set();
			rx.OnChannelFailure = mx => ended.Set();
			rx.Start();
			byte[] frame = Frame(new ParcelCallback());
			near.GetStream().Write(frame, 0, frame.Length);
			Assert.True(ended.WaitOne(5000));
			Assert.False(Parcel.Restored);
		}

		[Fact]
		public void RequestOnABrokenChannelFailsInsteadOfWaiting() {
			var broken = new MemoryStream();
			// A closed stream makes the first write fail; without `Start`, `Request` must still
			// throw and not wait for an answer.
			broken.Close();
			var request = System.Threading.Tasks.Task.Run(() => Exchanger("client", broken).Request(new PingRequest()));
			// `Task.Wait` wraps the exception, so the `IOException` is read from `InnerException`.
			Assert.IsType<IOException>(Assert.ThrowsAny<AggregateException>(() => request.Wait(5000)).InnerException);

			// The peer goes away while the request waits for its answer.
			var client = Exchanger("client", near.GetStream());
			client.Start();
			request = System.Threading.Tasks.Task.Run(() => client.Request(new PingRequest()));
			// Gives the request time to be sent and start waiting before `far` is closed.
			Thread.Sleep(100);
			far.Close();
			Assert.IsType<IOException>(Assert.ThrowsAny<AggregateException>(() => request.Wait(5000)).InnerException);
		}

		[Fact]
		public void UnansweredRequestTimesOut() {
			var server = Exchanger("server", far.GetStream());
			// The server has no `OnRequest`, so the request goes unanswered and the 300 ms limit
			// has to trip.
			server.Start();
			var client = Exchanger("client", near.GetStream());
			client.Start();
			Assert.Throws<TimeoutException>(() => client.Request(new PingRequest(), 300));
			client.Stop();
			server.Stop();
		}

		[Fact]
		public void UtilsResolveTypesAndDefaults() {
			Assert.Equal(typeof(Guid), Messaging.Utils.StringToType("System.Guid"));
			Assert.Null(Messaging.Utils.StringToType("No.Such.Type"));
			// The default of a value type comes back boxed (0 for `int`); reference types give
			// null.
			Assert.Equal(0, Messaging.Utils.GetDefaultType(typeof(int)));
			Assert.Null(Messaging.Utils.GetDefaultType(typeof(string)));
		}
	}
}
