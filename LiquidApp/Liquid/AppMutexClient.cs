using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Liquid;

/// <summary>
/// One instance of the app a user: the first instance holds a TCP port on 127.0.0.1 and listens
/// there. A later one sends "wakeup" and gets "ok" back, and the holder raises WokenUp; an
/// installer sends "shutdown", and the holder raises InstructedToShutDown. Messages are ASCII,
/// prefixed by their length in one byte.
/// </summary>
public class AppMutexClient : IDisposable
{
	public const string WakeUpMsg = "wakeup";
	public const string ShutdownMsg = "shutdown";
	public const string OkMsg = "ok";

	public event EventHandler? WokenUp;
	public event EventHandler? InstructedToShutDown;

	private int Port { get; }
	private TcpListener? Listener { get; set; }
	private CancellationTokenSource ListenCancellationSwitch { get; } = new();
	private static TimeSpan AnswerTimeout { get; } = TimeSpan.FromSeconds(1);

	public AppMutexClient(int port)
	{
		Port = port;
	}

	/// <summary>
	/// True when this instance now holds the mutex. False when another instance holds it and
	/// answered the wakeup. A holder that does not answer is shutting down, so the port is tried
	/// again every waitForShutdownSleep until setupTimeout has passed, then false.
	/// </summary>
	public bool Acquire(TimeSpan setupTimeout, TimeSpan waitForShutdownSleep)
	{
		var deadline = DateTime.UtcNow + setupTimeout;
		while (true) {
			try {
				Listener = new TcpListener(IPAddress.Loopback, Port);
				Listener.Start();
				_ = Listen(ListenCancellationSwitch.Token);
				return true;
			} catch (SocketException) {
				Listener = null;
			}

			if (Send(Port, WakeUpMsg) == OkMsg || DateTime.UtcNow + waitForShutdownSleep > deadline) {
				return false;
			}
			Logger.InfoMessage("AppMutex holder did not answer, it may be shutting down; retrying...");
			Thread.Sleep(waitForShutdownSleep);
		}
	}

	/// <summary>
	/// Sends msg to the holder of the port and returns its answer, or null when none came.
	/// </summary>
	public static string? Send(int port, string msg)
	{
		try {
			using var client = new TcpClient();
			if (!client.ConnectAsync(IPAddress.Loopback, port).Wait(AnswerTimeout)) {
				return null;
			}
			var stream = client.GetStream();
			stream.ReadTimeout = (int)AnswerTimeout.TotalMilliseconds;
			Write(stream, msg);
			var buffer = new byte[byte.MaxValue];
			int size = stream.ReadByteSizePrefixed(buffer);
			return size == 0 ? null : Encoding.ASCII.GetString(buffer, 0, size);
		} catch (Exception e) when (e is SocketException || e is IOException || e is AggregateException) {
			return null;
		}
	}

	private static void Write(NetworkStream stream, string msg)
	{
		var bytes = Encoding.ASCII.GetBytes(msg);
		stream.WriteByte((byte)bytes.Length);
		stream.Write(bytes);
	}

	private async Task Listen(CancellationToken token)
	{
		var buffer = new byte[byte.MaxValue];
		while (!token.IsCancellationRequested) {
			try {
				using var client = await Listener!.AcceptTcpClientAsync(token);
				var stream = client.GetStream();
				string msg = Encoding.ASCII.GetString(buffer, 0, await stream.ReadByteSizePrefixedAsync(buffer));
				switch (msg) {
					case WakeUpMsg:
						Write(stream, OkMsg);
						WokenUp?.Invoke(this, EventArgs.Empty);
						break;
					case ShutdownMsg:
						Write(stream, OkMsg);
						InstructedToShutDown?.Invoke(this, EventArgs.Empty);
						break;
					default:
						Logger.WarnMessage($"AppMutex received an unknown message: {msg}");
						break;
				}
			} catch (OperationCanceledException) {
				return;
			} catch (Exception e) when (e is SocketException || e is IOException) {
				Logger.ErrorMessage($"AppMutex connection failed: {e.Message}");
			}
		}
	}

	public void Dispose()
	{
		ListenCancellationSwitch.Cancel();
		Listener?.Stop();
		ListenCancellationSwitch.Dispose();
	}
}
