/*
 * Exchanges framed requests, responses and callbacks over one duplex stream. A receiver loop,
 * started by Start on a background task or by Do on the caller's thread, finds the frame marker
 * and checks the header CRC. It then collects the payload, deserializes it and dispatches it by
 * type: requests and callbacks go to the handler delegates, and responses wake the thread blocked
 * in Request with the matching Id. Outgoing messages are framed and written under a lock on the
 * stream. Stop closes the stream and releases every waiting Request; it also runs when the
 * receiver exits, after OnChannelFailure if the exit was not caused by Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;

namespace Galsanor.Messaging {
	/// <summary>
	/// обработчики направлений передачи GUI могут указывать наличие длительной операции
	/// например: рассылка SMS
	/// чтобы запретить прерывание по таймауту - аннотируйте класс Do_Request_Obj атрибутом [LongRunning]
	/// </summary>
	public class LongRunningAttribute : Attribute { }

	[Serializable]
	public abstract class Message {
		public UInt64 Id { get; set; }
	}

	[Serializable]
	public abstract class Request : Message { }

	[Serializable]
	public abstract class Response : Message {
		public int Result { get; set; }
		public string Message { get; set; }
	}

	[Serializable]
	public abstract class Callback : Message { }

	public class MessageExchanger {
		/// <summary>
		/// One slot per pending Request; the event is set either by processMessage with respMsg
		/// filled, or by Stop with respMsg still null.
		/// </summary>
		internal class rcvSlot { // для доставки сообщения-ответа и идент. запрос. потока
			internal Response respMsg;
			internal ManualResetEvent evnt = new ManualResetEvent(false);
		}

		public string name;
		private Stream stream;
		private ISerializer serializer;
		public Action<MessageExchanger, Request> OnRequest;
		public Action<MessageExchanger, Callback> OnCallback;
		public Action<MessageExchanger> OnChannelFailure;

		/// <summary>
		/// Static, so request Ids come from one counter shared by every exchanger in the process.
		/// </summary>
		private static UInt64 sequenceGen = 0;
		private bool runAllowed = false;
		/// <summary>
		/// Receive buffer; the first bytesInBuf bytes are unprocessed input, and a payload larger
		/// than the buffer is read in chunks of at most its size.
		/// </summary>
		private byte[] buf = new byte[8192];
		/// <summary>
		/// Pending requests keyed by Id; the dictionary is also the lock object for every access to
		/// it.
		/// </summary>
		private Dictionary<UInt64, rcvSlot> responseWaitDict = new Dictionary<UInt64, rcvSlot>();

		public MessageExchanger(string name, Stream transportStream, ISerializer serializer) {
			this.name = name;
			stream = transportStream;
			this.serializer = serializer;
		}

		public void Start() {
			runAllowed = true;
			Task.Factory.StartNew(
				() => { messageReceiver(); },
				TaskCreationOptions.LongRunning
			);
		}

		/// <summary>
		/// Blocks the caller until the receiver loop exits.
		/// </summary>
		public void Do() {
			runAllowed = true;
			messageReceiver();
		}

		public void Stop() {
			// Clearing runAllowed before the receiver's finally block runs keeps OnChannelFailure
			// from firing for a requested stop.
			runAllowed = false;
			try { stream?.Close(); }
			catch { }
			lock (responseWaitDict) { // ответов больше не будет - отпустить ждущие запросы
				foreach (rcvSlot slot in responseWaitDict.Values) {
					slot.evnt.Set();
				}
			}
		}

		internal void messageReceiver() {
			Thread.CurrentThread.Name = "mx_" + name + "_RX_thread";
			int bytesInBuf = 0;

			try {
				while (runAllowed) { // выход при ошибке в потоке
					int idx = -1;
					FrameHeader f;
					Message msg;

					do { // frame marker not found in buffer
						// With fewer bytes than the marker there is nothing to search, so more is
						// read; a read of zero bytes means the stream ended, and the finally block
						// handles it.
						if (bytesInBuf < FrameHeader.FRAME_MARKER.Length) { // мало данных для поиска маркера - дочитать
							int bytesRead = stream.Read(buf, bytesInBuf, buf.Length - bytesInBuf);
							if (bytesRead == 0) {
								return; // do not throw exception, it just closed
							}
							bytesInBuf += bytesRead;
						}

						idx = Search(buf, bytesInBuf, FrameHeader.FRAME_MARKER);
						if (idx >= 0) { // frame starts at idx, but before there maybe some unformatted garbage
							// Example: a marker at idx 6 among 40 bytes moves the 34 bytes
							// starting there to the front, and bytesInBuf becomes 34.
							Array.Copy(buf, idx, buf, 0, bytesInBuf - idx); // shift to left what found
							bytesInBuf -= idx;
							idx = 0;
						} else { // маркер не найден - отбросить мусор, кроме хвоста, где может начинаться маркер, и читать дальше
							// Example: 10 bytes without a marker keep only their last 3, where a
							// marker split across reads could begin; with 3 bytes left, the next
							// pass reads again.
							int tail = Math.Min(bytesInBuf, FrameHeader.FRAME_MARKER.Length - 1);
							Array.Copy(buf, bytesInBuf - tail, buf, 0, tail);
							bytesInBuf = tail;
						}
					} while (idx < 0);
					// at this point, the frame marker is at the beginning of buffer for sure

					while (bytesInBuf < FrameHeader.Length) { // дочитать заголовок целиком
						int bytesRead = stream.Read(buf, bytesInBuf, buf.Length - bytesInBuf);
						if (bytesRead == 0) {
							return;
						}
						bytesInBuf += bytesRead;
					}

					f = FrameHeader.FromByteArray(buf, 0);

					// A header whose checksum does not match is treated as a false marker.
					if (FrameHeader.CRC16(buf, 0, FrameHeader.Length - 2) != f.crc16) {
						// Zeroing the marker stops the next search from matching at position 0
						// again, so it moves on to a later marker in the buffer or to new input.
						buf[0] = buf[1] = buf[2] = buf[3] = 0;
						continue; // try to restart search with this frame cleaned up for sure
					}

					using (MemoryStream ms = new MemoryStream()) {
						// The bytes after the header may hold part of the payload, all of it, or
						// the start of following frames as well; no more than payloadLength is
						// taken.
						int payloadLengthInBuffer = Math.Min(f.payloadLength, bytesInBuf - FrameHeader.Length);
						ms.Write(buf, FrameHeader.Length, payloadLengthInBuffer); // copy portion of payload mistakenly left after hdr in buf
						// Example: with 100 bytes in buf and payloadLength 50, bytes 16..65 are
						// taken and 34 remain for the next frame; with payloadLength 200, all 84
						// are taken and 0 remain.
						int bytesLeftInBuf = bytesInBuf - (FrameHeader.Length + payloadLengthInBuffer);

						// сдвиг остатка буфера чтобы обеспечить возможность поиска разделителя следующего фрейма, который может тут начаться
						Array.Copy(buf, FrameHeader.Length + payloadLengthInBuffer, buf, 0, bytesLeftInBuf);
						bytesInBuf = bytesLeftInBuf;

						// This loop runs only when the buffer held less than the whole payload, so
						// bytesInBuf is 0 here and buf can be overwritten from index 0.
						while (ms.Length < f.payloadLength) {
							// read missing portions of payload if required
							int bytesToRead = Math.Min(buf.Length, f.payloadLength - (int) ms.Length);
							int bytesRead = stream.Read(buf, 0, bytesToRead);

							if (bytesRead == 0) {
								return; // remote server disconnected
							}
							ms.Write(buf, 0, bytesRead);
						}

						// A deserialization error, such as a rejected type, goes to the catch
						// block and ends the receiver.
						msg = serializer.Deserialize(ms.ToArray());
					}
					processMessage(msg);
				}
				return;
			}
			catch (Exception) {
				return; // thread return from I/O error or interrupt, ignore any network error
			}
			finally {
				if (runAllowed) { // остановлены извне, это уже штатный режим - не запускаем процесс рестарта
					OnChannelFailure?.Invoke(this);
				}

				// Runs on every exit, including a plain end of input, so waiting requests are
				// always released.
				Stop();
			}
		}

		private void processMessage(Message m) {
			if (m is Request) {
				// Handler exceptions are swallowed so that a failing handler does not end the
				// receiver loop.
				try { OnRequest?.Invoke(this, (Request) m); }
				catch { }
			} else if (m is Response) { // доставить ответ воткнувшемуся в ожидание потоку
				Response resp = m as Response;
				lock (responseWaitDict) {
					// A response whose Id has no slot, for example because its request already
					// timed out, is dropped.
					if (responseWaitDict.TryGetValue(resp.Id, out rcvSlot slot)) {
						slot.respMsg = resp;
						slot.evnt.Set();
					}
				}
			} else if (m is Callback) {
				try { OnCallback?.Invoke(this, (Callback) m); }
				catch { }
			}
		}

		/// <summary>
		/// Returns the first index where pattern starts within the first srcLen bytes, or -1;
		/// candidates stop at srcLen - pattern.Length, so a match never reads past srcLen, and the
		/// remaining bytes are compared from the last one back to index 1.
		/// </summary>
		private int Search(byte[] src, int srcLen, byte[] pattern) {
			int maxFirstCharSlot = srcLen - pattern.Length + 1;
			for (int i = 0; i < maxFirstCharSlot; i++) {
				// look for first byte
				if (src[i] != pattern[0])
					continue;

				// check rest of byte
				for (int j = pattern.Length - 1; j >= 1; j--) {
					if (src[i + j] != pattern[j])
						break; // mismatch, go to next i

					if (j == 1) // все шаблонные байты проверены - возвращаем найденный индекс
						return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// A frame is the 16-byte header, holding the payload length and no options, followed
		/// directly by the serialized bytes.
		/// </summary>
		private byte[] MessageToFrame(Message m) {
			byte[] bytes = serializer.Serialize(m);
			int payloadLength = bytes.Length;
			byte[] frameBuf = new byte[FrameHeader.Length + payloadLength];
			FrameHeader hdr = new FrameHeader(payloadLength, FrameOptions.None);
			hdr.AsByteArray().CopyTo(frameBuf, 0); // первое копирование
			bytes.CopyTo(frameBuf, FrameHeader.Length); // второе копирование
			return frameBuf;
		}

		private void sendMessage(Message m) {
			byte[] buf = MessageToFrame(m);
			// Locking the stream keeps frames from concurrent senders from interleaving on the
			// wire.
			lock (stream) {
				try { stream.Write(buf, 0, buf.Length); }
				catch (Exception) {
					Stop(); // остановить чтение с разорванного канала
					OnChannelFailure?.Invoke(this);
				}
			}
		}

		/// <summary>
		/// отправить уведомление
		/// </summary>
		/// <param name="cm"></param>
		public void DoCallback(Callback cm) {
			sendMessage(cm);
		}

		/// <summary>
		/// Отправить ответ на запрос
		/// </summary>
		/// <param name="originatingRequest">входящий запрос</param>
		/// <param name="responseMsg">ответное сообщение</param>
		/// <param name="result">код результата</param>
		/// <param name="resultDescription">описание</param>
		public void Respond(Request originatingRequest, Response responseMsg, int result, string resultDescription = null) {
			// Copying the request Id is what lets the requester's receiver match this response to
			// its waiting slot.
			responseMsg.Id = originatingRequest.Id;
			responseMsg.Result = result;
			responseMsg.Message = resultDescription;
			sendMessage(responseMsg);
		}

		/// <summary>
		/// Отправить запрос и дождаться ответа
		/// </summary>
		/// <param name="req">сообщение-запрос</param>
		/// <param name="reqTimeout">таймаут ожидания ответа</param>
		/// <returns>ответ</returns>
		public Response Request(Request req, int? reqTimeout = null) {
			rcvSlot slot = new rcvSlot();
			// The slot is registered before sending, so a response that arrives quickly still
			// finds it.
			lock (responseWaitDict) {
				req.Id = sequenceGen++;
				responseWaitDict.Add(req.Id, slot);
			}

			try {
				sendMessage(req);
				// A null timeout waits without limit (-1); a signal that leaves respMsg null came
				// from Stop, not from a response.
				if (slot.evnt.WaitOne(reqTimeout ?? -1)) {
					if (slot.respMsg == null) {
						throw new IOException("канал разорван, ответа не будет");
					}
					return slot.respMsg;
				}
				throw new TimeoutException("таймаут вызова удалённого метода");
			}
			finally {
				// Once the slot is removed under the lock, a late response cannot find it, so the
				// event is not set after it is closed.
				lock (responseWaitDict) {
					responseWaitDict.Remove(req.Id);
				}
				slot.evnt.Close();
			}
		}
	} // class MessageExchanger

	public class BinaryFormatterSerializer : ISerializer {
		private readonly BinaryFormatter _formatter = new BinaryFormatter { Binder = new MessageBinder() };

		/// <summary>
		/// принимаются только типы сообщений: прочие типы из сети не восстанавливаются
		/// </summary>
		private class MessageBinder : SerializationBinder {
			/// <summary>
			/// Resolves each type named in the stream and throws SerializationException for
			/// anything that does not resolve or is not Message or derived from it.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName) {
				Type t = Type.GetType(typeName + ", " + assemblyName);
				if (t == null || !typeof(Message).IsAssignableFrom(t)) {
					throw new SerializationException("недопустимый тип в сообщении: " + typeName);
				}
				return t;
			}
		}

		public byte[] Serialize(Message m) {
			if (m == null)
				return null;

			using (MemoryStream ms = new MemoryStream()) {
				_formatter.Serialize(ms, m);
				return ms.ToArray();
			}
		}

		public Message Deserialize(byte[] bytes) {
			using (MemoryStream mStream = new MemoryStream(bytes)) {
				return (Message) _formatter.Deserialize(mStream);
			}
		}
	}

	/// <summary>
	/// util. вспомогательные функции
	/// </summary>
	public class Utils {
		/// <summary>
		/// Returns null both when the name does not resolve and when resolving throws; in the
		/// second case the exception is written to the console.
		/// </summary>
		public static Type StringToType(string configName) {
			try {
				return Type.GetType(configName);
			}
			catch(Exception e) {
				Console.WriteLine(e);
			}
			return null;
		}

		internal class DefaultTypeMaker { // для получения значения по умолчанию для типа по рантайм указателю
			public object GetDefault(Type t) {
				// Invokes GetDefaultGeneric closed over t by reflection to obtain default(t): null
				// for reference types and a boxed zero value for value types, for example a boxed
				// 0 for typeof(int).
				return GetType().GetMethod("GetDefaultGeneric").MakeGenericMethod(t).Invoke(this, null);
			}
			public T GetDefaultGeneric<T>() { return default; }
		}

		public static object GetDefaultType(Type t) {
			DefaultTypeMaker dtm = new DefaultTypeMaker();
			return dtm.GetDefault(t);
		}
	}
}
