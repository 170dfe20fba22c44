/*
 * Connects two MessageExchangers over a loopback TCP pair. The answering side sends a Notice
 * callback and then responds to each AskTime, and the asking side prints the callback and the
 * TimeAnswer it gets back.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Galsanor.Messaging;

namespace MessagingExample {
	[Serializable] public class AskTime : Request { public string Who; }
	[Serializable] public class TimeAnswer : Response { public DateTime Time; }
	[Serializable] public class Notice : Callback { public string Text; }

	// Two exchangers on the two ends of a local TCP connection: one asks, the other answers and calls back.
	static class Program {
		static void Main() {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var client = new TcpClient();
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint so
			// the client can connect to it.
			client.Connect(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port);
			var server = listener.AcceptTcpClient();

			var answering = new MessageExchanger("server", server.GetStream(), new BinaryFormatterSerializer());
			answering.OnRequest = (mx, req) => {
				mx.DoCallback(new Notice { Text = "asked by " + ((AskTime) req).Who });
				// The callback is sent before the response, which carries result code 0 and the
				// message "ok".
				mx.Respond(req, new TimeAnswer { Time = new DateTime(2020, 1, 2, 3, 4, 5) }, 0, "ok");
			};
			var asking = new MessageExchanger("client", client.GetStream(), new BinaryFormatterSerializer());
			asking.OnCallback = (mx, cb) => Console.WriteLine("callback: " + ((Notice) cb).Text);
			answering.Start();
			asking.Start();

			// The second argument is a timeout, and the response is cast to TimeAnswer.
			var resp = (TimeAnswer) asking.Request(new AskTime { Who = "example" }, 5000);
			Console.WriteLine("response: result={0} message={1} time={2:s}", resp.Result, resp.Message, resp.Time);
			asking.Stop();
			answering.Stop();
			listener.Stop();
		}
	}
}
