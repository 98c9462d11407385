#if NETFRAMEWORK
// Newer .NET APIs that the launcher calls and that neither .NET Framework 4.8 nor Polyfill supplies.
using System.Net.Sockets;
using System.Windows.Forms;

/// <summary>Windows Forms on .NET Framework has no per-monitor DPI switch in code; the mode is accepted and ignored.</summary>
internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, UnawareGdiScaled }

internal static class NetFrameworkCompat
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { get => false; set { } }
    }

    extension(Path)
    {
        public static string GetFullPath(string path, string basePath)
        {
            if (!Path.IsPathRooted(basePath)) throw new ArgumentException("基准路径必须是绝对路径。", nameof(basePath));
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(basePath, path));
        }
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var builder = new System.Text.StringBuilder();
            var start = 0;
            for (var found = text.IndexOf(oldValue, comparison); found >= 0; found = text.IndexOf(oldValue, start, comparison))
            {
                builder.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return builder.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(TcpListener listener)
    {
        /// <summary>A cancel stops the listener and ends the wait in <see cref="OperationCanceledException"/>.</summary>
        public async Task<TcpClient> AcceptTcpClientAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (token.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync(); }
                catch (Exception error) when (token.IsCancellationRequested && error is SocketException or ObjectDisposedException or InvalidOperationException)
                { throw new OperationCanceledException(token); }
            }
        }
    }

    extension(NetworkStream stream)
    {
        /// <summary>.NET Framework looks at the token only when a read starts: a cancel closes the stream and ends the waiting read in <see cref="OperationCanceledException"/>.</summary>
        public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token) =>
            new(UntilCancelledAsync(stream, () => ((Stream)stream).ReadAsync(buffer, token).AsTask(), token));

        public ValueTask ReadExactlyAsync(Memory<byte> buffer, CancellationToken token) =>
            new(UntilCancelledAsync(stream, async () => { await ((Stream)stream).ReadExactlyAsync(buffer, token); return 0; }, token));
    }

    private static async Task<T> UntilCancelledAsync<T>(NetworkStream stream, Func<Task<T>> read, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using (token.Register(stream.Close))
        {
            try { T result = await read(); token.ThrowIfCancellationRequested(); return result; }
            catch (Exception error) when (token.IsCancellationRequested && error is IOException or SocketException or ObjectDisposedException)
            { throw new OperationCanceledException(token); }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Array slices for list patterns such as <c>args is ["--server", .. var rest]</c>.</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
#endif
