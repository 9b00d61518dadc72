// Stand-in for BrasaVia's game servers: one TCP connection that carries one JSON object per line, UTF-8,
// '\n'-terminated. Reading and writing run on background tasks; lines are bounded in length, the send queue in size.
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BrasaVia.Stubs
{
    internal sealed class LineConnection
    {
        /// <summary>Longest line accepted; a longer one closes the connection.</summary>
        public const int MaxLineChars = 64 * 1024;
        /// <summary>Lines waiting to be sent; when full, the oldest is dropped (world states are periodic).</summary>
        public const int SendQueueLimit = 1024;

        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly Channel<string> _outbox;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private int _closed;
        private Action<LineConnection, string> _onLine;
        private Action<LineConnection> _onClosed;

        public LineConnection(TcpClient tcp)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
            _outbox = Channel.CreateBounded<string>(new BoundedChannelOptions(SendQueueLimit)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });
        }

        public bool IsClosed => Volatile.Read(ref _closed) != 0;

        /// <summary>Starts the read and write loops. onLine runs on the reading task, onClosed once.</summary>
        public void Start(Action<LineConnection, string> onLine, Action<LineConnection> onClosed)
        {
            _onLine = onLine;
            _onClosed = onClosed;
            _ = Task.Run(ReadLoop);
            _ = Task.Run(WriteLoop);
        }

        public bool Send(string line)
        {
            if (IsClosed || line == null) return false;
            return _outbox.Writer.TryWrite(line);
        }

        /// <summary>Sends what is queued (up to a short wait), then closes.</summary>
        public void SendAndClose(string line)
        {
            Send(line);
            _outbox.Writer.TryComplete();
            _ = Task.Run(async () =>
            {
                await Task.Delay(200).ConfigureAwait(false);
                Close();
            });
        }

        public void Close()
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
            _outbox.Writer.TryComplete();
            try { _tcp.Client?.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            try { _tcp.Close(); } catch (Exception) { }
            try { _onClosed?.Invoke(this); } catch (Exception) { }
        }

        private async Task ReadLoop()
        {
            var buffer = new byte[8192];
            var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            var decoder = Encoding.UTF8.GetDecoder();
            var line = new StringBuilder();
            try
            {
                while (!IsClosed)
                {
                    int n = await _stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token).ConfigureAwait(false);
                    if (n <= 0) break;
                    int c = decoder.GetChars(buffer, 0, n, chars, 0);
                    for (int i = 0; i < c; i++)
                    {
                        char ch = chars[i];
                        if (ch == '\n')
                        {
                            string text = line.ToString().TrimEnd('\r');
                            line.Clear();
                            if (text.Length > 0) _onLine?.Invoke(this, text);
                            if (IsClosed) return;
                        }
                        else
                        {
                            if (line.Length >= MaxLineChars) { Close(); return; }
                            line.Append(ch);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Cancelled, reset or closed: the connection is over.
            }
            Close();
        }

        private async Task WriteLoop()
        {
            try
            {
                await foreach (string text in _outbox.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text + "\n");
                    await _stream.WriteAsync(bytes, 0, bytes.Length, _cts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                Close();
            }
        }
    }
}
