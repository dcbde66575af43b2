/*
 * Wraps a native named-pipe client handle that sends and receives null-terminated text messages
 * with timeouts. Connect is the only way to build one, and the handle it gets is used by the send
 * and receive calls. Dispose or the finalizer releases it once.
 */
using System;
using System.Linq;

namespace Liquid;

class NamedPipeClientStream : IDisposable
{
	unsafe private readonly LiquidFFI.liquid_named_pipes_client_stream_t* _streamPtr;

	unsafe public static NamedPipeClientStream? Connect(string pipeName, TimeSpan timeout) {
		var client = new NamedPipeClientStream();
		fixed (LiquidFFI.liquid_named_pipes_client_stream_t** stream = &client._streamPtr) {
			using var result = new Result(LiquidFFI.Methods.liquid_named_pipes_connect_to_server(
			    Utils.ToCString(pipeName), GetTimeSpanMs(timeout), stream));
			if (!result.IsOk) {
				throw new LiquidException("failed to connect to named pipe", result);
			}
			// A successful call that leaves the handle null yields null rather than an unusable
			// client.
			return client._streamPtr != null ? client : null;
		}
	}

	private NamedPipeClientStream() { }

	unsafe public string? RecvMsgWithTimeout(TimeSpan timeout) {
		sbyte* recvMsg = null;
		var result = new Result(LiquidFFI.Methods.liquid_named_pipes_client_stream_recv_msg(_streamPtr, GetTimeSpanMs(timeout), &recvMsg));
		if (result.IsOk) {
			// A null message on success is returned as null, not as an empty string.
			if (recvMsg == null) {
				return null;
			}
			var msg = new string(recvMsg);
			LiquidFFI.Methods.liquid_string_free(recvMsg);
			return msg;
		}
		throw new LiquidException("failed to recv msg from named pipe", result);
	}

	unsafe public bool SendMsgWithTimeout(byte[] data, TimeSpan timeout) {
		// Appends a zero byte so native code receives a C string; the method returns true when the
		// send timed out, not when it succeeded.
		var strMsg = data.Append((byte)0).ToArray();
		bool timedOut = false;

		Result result;
		fixed (byte* ptr = &strMsg[0]) {
			result = new Result(LiquidFFI.Methods.liquid_named_pipes_client_stream_send_msg(_streamPtr, (sbyte*)ptr, GetTimeSpanMs(timeout), &timedOut));
		}
		if (result.IsOk) {
			return timedOut;
		}
		throw new LiquidException("failed to send msg across named pipe", result);
	}

	static ulong GetTimeSpanMs(TimeSpan timeSpan)
	{
		// Truncates to whole milliseconds: 1.9 ms becomes 1.
		return (ulong)(timeSpan.Ticks / TimeSpan.TicksPerMillisecond);
	}

	unsafe protected virtual void Dispose(bool disposing) {
		if (!disposedValue) {
			if (_streamPtr != null) {
				var result = new Result(LiquidFFI.Methods.liquid_named_pipes_client_stream_free(_streamPtr));
				if (!result.IsOk) {
					Logger.ErrorMessage($"failed to free named pipe client stream: {result}");
				}
			}
			disposedValue = true;
		}
	}

	~NamedPipeClientStream()
	{
		Dispose(disposing: false);
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

	private bool disposedValue;
}
