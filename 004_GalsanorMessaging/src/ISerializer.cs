/*
 * Converts messages to and from the payload bytes that follow each frame header.
 */
namespace Galsanor.Messaging {
	public interface ISerializer {
		byte[] Serialize(Message m);
		Message Deserialize(byte[] bytes);
	}
}
