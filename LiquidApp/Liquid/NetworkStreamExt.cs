/*
 * Reads one message framed by a single length byte (0–255) from a network stream into a caller's
 * buffer, in a blocking form and an async form.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Liquid;

public static class NetworkStreamExt
{
	public static int ReadByteSizePrefixed(this NetworkStream stream, byte[] buffer)
	{
		int size = stream.ReadByte();
		// -1 means the stream ended before any length byte, and 0 is returned, the same as for an
		// empty message.
		if (size == -1) {
			return 0;
		}

		if (size > buffer.Length) {
			Logger.ErrorMessage($"AppMutex? sent an unexpectedly large msg, ignoring last {size - buffer.Length} bytes");
			size = buffer.Length;
		}

		int offset = 0;
		while (offset < size) {
			int readSize = stream.Read(buffer, offset, size - offset);
			// A zero read means the peer closed mid-message, so the partial count is returned.
			if (readSize == 0) {
				break;
			}
			offset += readSize;
		}
		return offset;
	}

	public static async Task<int> ReadByteSizePrefixedAsync(this NetworkStream stream, byte[] buffer)
	{
		if (await stream.ReadAsync(buffer, 0, 1) == 0) {
			return 0;
		}

		int size = buffer[0];
		if (size > buffer.Length) {
			Logger.ErrorMessage($"AppMutex? sent an unexpectedly large msg, ignoring last {size - buffer.Length} bytes");
			size = buffer.Length;
		}

		int offset = 0;
		while (offset < size) {
			int readSize = await stream.ReadAsync(buffer, offset, size - offset);
			if (readSize == 0) {
				break;
			}
			offset += readSize;
		}
		return offset;
	}
}
