/*
 * Runs a logging TCP relay on the loopback interface that sits between adb clients and a real adb
 * server on another port. Each accepted connection gets its own id and two copy loops, one per
 * direction, and both feed a shared Parser. The Parser decodes the client's smartsocket requests
 * and sync commands, then writes short, masked summaries through Log into one capped log file. If
 * the real server cannot be reached, it is restarted with the configured adb binary before the
 * relay gives up on that connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BrivoVia.App.Scanner;

/// <summary>
/// Gerçek adb sunucusunun ÖNÜNE bir vekil (proxy) koyar. Uygulamamızdan adb'ye giden her şey önce buradan geçer,
/// günlüğe kaydedilir ve aynı şekilde arkasındaki gerçek adb'ye iletilir.
/// </summary>
public sealed class AdbProxy
{
    /// <summary>
    /// Port the relay listens on; clients connect here in place of the real server.
    /// </summary>
    private readonly int _listen;
    /// <summary>
    /// Port of the real adb server that every connection is forwarded to.
    /// </summary>
    private readonly int _target;
    private readonly string _logPath;
    /// <summary>
    /// Serializes appends to the log file across all connection threads.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Lets only one connection at a time probe for or restart the real server.
    /// </summary>
    private readonly object _restartLock = new();
    private TcpListener? _listener;
    private volatile bool _stop;
    private int _nextId;
    /// <summary>
    /// Running character count of log lines written, compared against MaxLogBytes to stop logging
    /// once the cap is passed.
    /// </summary>
    private long _logged;
    private const long MaxLogBytes = 8 * 1024 * 1024;

    public AdbProxy(int listenPort, int targetPort, string logPath)
    {
        _listen = listenPort;
        _target = targetPort;
        _logPath = logPath;
    }

    /// <summary>
    /// Count of accepted connections so far; ids start at 1, so this also equals the last id handed
    /// out.
    /// </summary>
    public int Connections => _nextId;

    /// Gerçek adb sunucusuna bağlanılamazsa sunucu bu yoldaki adb ile hedef portta yeniden başlatılır.
    public string? AdbPath { get; set; }

    public void Start()
    {
        // Binds to loopback only, so only processes on this machine can reach the relay.
        _listener = new TcpListener(IPAddress.Loopback, _listen);
        _listener.Start();
        // Background thread, so an accept loop still blocked does not keep the process alive at
        // exit.
        var thread = new Thread(AcceptLoop) { IsBackground = true };
        thread.Start();
    }

    public void Stop()
    {
        _stop = true;
        // Stopping the listener makes a blocked AcceptTcpClient throw, which is how AcceptLoop
        // leaves its loop.
        try { _listener?.Stop(); } catch { }
    }

    private void AcceptLoop()
    {
        while (!_stop)
        {
            TcpClient client;
            try { client = _listener!.AcceptTcpClient(); }
            catch { break; }
            // Interlocked because Connections may be read from other threads while ids are issued.
            var id = Interlocked.Increment(ref _nextId);
            var worker = new Thread(() => Handle(client, id)) { IsBackground = true };
            worker.Start();
        }
    }

    private void Handle(TcpClient client, int id)
    {
        TcpClient? server = new TcpClient();
        try
        {
            server.Connect(IPAddress.Loopback, _target);
        }
        catch
        {
            server.Dispose();
            // Connect failure is taken to mean the server is down; a null result means the client
            // is dropped with no reply.
            server = RestartAndConnect(id);
            if (server is null)
            {
                try { client.Close(); } catch { }
                return;
            }
        }

        var parser = new Parser(id, this);
        // Client-to-server copying runs on a new thread, while this thread copies
        // server-to-client; both share one parser.
        var up = new Thread(() => Pump(client, server, id, true, parser)) { IsBackground = true };
        up.Start();
        Pump(server, client, id, false, parser);

        // Waits at most two seconds for the upstream copy so a stuck read cannot hold the handler
        // forever.
        up.Join(2000);
        try { client.Close(); } catch { }
        try { server.Close(); } catch { }
        // Called only after both directions end, so the stream total covers the whole connection.
        parser.Finish();
    }

    private TcpClient? RestartAndConnect(int id)
    {
        if (string.IsNullOrEmpty(AdbPath))
        {
            Log(id, "HATA", "gerçek adb sunucusuna bağlanılamadı");
            return null;
        }
        lock (_restartLock)
        {
            TcpClient? again = null;
            try
            {
                // Arada başka bir iş parçacığı sunucuyu zaten yeniden başlattıysa tekrar başlatma; önce hedefi yokla.
                again = new TcpClient();
                again.Connect(IPAddress.Loopback, _target);
                return again;
            }
            catch { again?.Dispose(); }
            Log(id, "BİLGİ", "gerçek adb sunucusu kapanmış (istemci sürüm uyuşmazlığı nedeniyle kapatmış olabilir); yeniden başlatılıyor");
            try
            {
                var psi = new ProcessStartInfo(AdbPath, $"-P {_target} start-server") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                // Waits up to ten seconds for start-server; the connect that follows decides
                // success, whatever the exit result.
                using (var process = Process.Start(psi)!) process.WaitForExit(10000);
                again = new TcpClient();
                again.Connect(IPAddress.Loopback, _target);
                return again;
            }
            catch (Exception ex)
            {
                again?.Dispose();
                Log(id, "HATA", $"gerçek adb sunucusu yeniden başlatılamadı: {ex.Message}");
                return null;
            }
        }
    }

    private void Pump(TcpClient from, TcpClient to, int id, bool upstream, Parser parser)
    {
        var buffer = new byte[65536];
        try
        {
            var src = from.GetStream();
            var dst = to.GetStream();
            while (true)
            {
                var read = src.Read(buffer, 0, buffer.Length);
                // A zero-byte read means the peer closed its sending side.
                if (read <= 0) break;
                dst.Write(buffer, 0, read);
                // Bytes are forwarded before parsing, so a parser exception is logged but never
                // interrupts the relay.
                try { if (upstream) parser.FromClient(buffer, read); else parser.FromServer(buffer, read); }
                catch (Exception ex) { Log(id, "AYRIŞTIRMA", ex.Message); }
            }
        }
        catch { }
        // Half-closes the opposite socket so the other end sees end-of-stream, which also lets the
        // other copy loop finish.
        try { to.Client.Shutdown(SocketShutdown.Send); } catch { }
    }

    internal void Log(int id, string kind, string text)
    {
        // Checked outside the lock, so a few lines beyond the cap can still be written.
        if (_logged > MaxLogBytes) return;
        var line = $"{DateTime.Now:HH:mm:ss.fff} [bağlantı {id}] {kind}: {text}{Environment.NewLine}";
        lock (_lock)
        {
            _logged += line.Length;
            File.AppendAllText(_logPath, line, new UTF8Encoding(false));
        }
    }

    private sealed class Parser
    {
        private readonly int _id;
        private readonly AdbProxy _owner;
        private readonly List<byte> _client = new();
        /// <summary>
        /// Mode only moves forward: request parsing, then sync or raw stream; nothing returns it to
        /// 0.
        /// </summary>
        private int _mode;              // 0=istek, 1=sync protokolü, 2=ham akış
        private string _service = "";
        private long _streamBytes;
        private int _serverChunks;
        private string _sendPath = "";
        /// <summary>
        /// Bytes still owed to the current sync DATA chunk, which may span several reads.
        /// </summary>
        private long _dataRemaining;
        private long _sendBytes;
        private int _rawLogged;

        public Parser(int id, AdbProxy owner) { _id = id; _owner = owner; }

        public void FromClient(byte[] buffer, int count)
        {
            if (_mode == 2)
            {
                _streamBytes += count;
                // kabuğun komutunun ne olduğu, işin aslında nasıl sürdüğünü gösterir; bayt sayısıyla yetinmiyoruz
                if (_rawLogged < 3 && _service.StartsWith("shell"))
                {
                    _rawLogged++;
                    _owner.Log(_id, "AKIŞ(istemci→telefon)", Mask(Printable(buffer, 0, count, 160)));
                }
                return;
            }
            // Client bytes pile up here until a full frame is present, since one read can hold
            // part of a frame or several frames.
            for (var i = 0; i < count; i++) _client.Add(buffer[i]);
            bool more;
            do
            {
                more = _mode switch
                {
                    0 => ParseRequest(),
                    1 => ParseSync(),
                    _ => false
                };
                // Once a stream service starts, leftover buffered bytes belong to the stream and
                // are only counted.
                if (_mode == 2)
                {
                    _streamBytes += _client.Count;
                    _client.Clear();
                    return;
                }
            }
            while (more);
        }

        private bool ParseRequest()
        {
            // Example: "000Chost:version" has hex length 000C = 12, so request is "host:version"
            // and 16 bytes are consumed.
            if (_client.Count < 4) return false;
            // İlk 4 bayt onaltılık bir uzunluğa çevrilemezse istemci smartsocket biçiminde konuşmuyor;
            // ham akışa geçilir ki bayt sayısı yine tutulsun.
            if (!int.TryParse(Encoding.ASCII.GetString(_client.GetRange(0, 4).ToArray()), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var length))
            {
                _owner.Log(_id, "HAM", $"smartsocket biçimi değil: {Mask(Printable(_client.ToArray(), 0, _client.Count, 120))}");
                _mode = 2;
                return false;
            }
            // Incomplete frame; the buffer is kept so the next read can complete it.
            if (_client.Count < 4 + length) return false;
            var request = Encoding.UTF8.GetString(_client.GetRange(4, length).ToArray());
            _client.RemoveRange(0, 4 + length);
            _owner.Log(_id, "İSTEK", Mask(request));
            if (request.StartsWith("sync:"))
            {
                _service = request;
                _mode = 1;
                return true;
            }
            if (request.StartsWith("shell") ||
                request.StartsWith("exec") ||
                request.StartsWith("abb") ||
                request.StartsWith("reverse:") ||
                request.StartsWith("tcpip:") ||
                request.StartsWith("root:") ||
                request.StartsWith("unroot:") ||
                request.StartsWith("remount:") ||
                request.StartsWith("framebuffer:"))
            {
                _service = request;
                _mode = 2;
            }
            // Returns true so any later requests already buffered on the same connection are
            // parsed too.
            return true;
        }

        private bool ParseSync()
        {
            if (_dataRemaining > 0)
            {
                // Example: DATA announcing 65536 with 40000 bytes buffered takes 40000 and leaves
                // 25536 for later reads.
                var take = (int)Math.Min(_dataRemaining, _client.Count);
                if (take == 0) return false;
                _client.RemoveRange(0, take);
                _dataRemaining -= take;
                _sendBytes += take;
                return true;
            }
            if (_client.Count < 8) return false;
            var command = Encoding.ASCII.GetString(_client.GetRange(0, 4).ToArray());
            // Reads the 4-byte length in host byte order, which matches adb's little-endian sync
            // header on little-endian machines.
            var value = BitConverter.ToInt32(_client.GetRange(4, 4).ToArray(), 0);
            switch (command)
            {
                case "DATA":
                    _client.RemoveRange(0, 8);
                    _dataRemaining = value;
                    return true;
                case "DONE":
                    _client.RemoveRange(0, 8);
                    _owner.Log(_id, "SYNC GÖNDERİM BİTTİ", $"{_sendPath} · {_sendBytes} bayt");
                    _sendPath = "";
                    _sendBytes = 0;
                    return true;
                case "QUIT":
                    _client.RemoveRange(0, 8);
                    return true;
                case "SEND" or "RECV" or "STAT" or "LIST" or "STA2" or "LST2":
                    // Path lengths outside 0–4096 are treated as not being sync traffic, and
                    // further client data is only counted as raw stream.
                    if (value < 0 || value > 4096) { _mode = 2; return false; }
                    if (_client.Count < 8 + value) return false;
                    var path = Encoding.UTF8.GetString(_client.GetRange(8, value).ToArray());
                    _client.RemoveRange(0, 8 + value);
                    _owner.Log(_id, $"SYNC {command}", Mask(path));
                    // Remembers the path so the matching DONE can log it with the total DATA bytes
                    // sent.
                    if (command == "SEND") { _sendPath = path; _sendBytes = 0; }
                    return true;
                default:
                    _owner.Log(_id, "SYNC?", $"bilinmeyen komut {command}");
                    _mode = 2;
                    return false;
            }
        }

        public void FromServer(byte[] buffer, int count)
        {
            // Yalnızca ilk birkaç yanıt parçası, kısaltılıp maskelenerek günlüğe yazılır.
            if (_serverChunks >= 6) return;
            _serverChunks++;
            var masked = Mask(Printable(buffer, 0, count, 200));
            // Chunks with no printable bytes are skipped but still use up one of the six slots.
            if (masked.Length > 0) _owner.Log(_id, "YANIT(telefon→istemci)", masked + (count > 200 ? " … (" + count + " bayt)" : ""));
        }

        public void Finish()
        {
            if (_streamBytes > 0) _owner.Log(_id, "AKIŞ TOPLAMI", $"{_streamBytes} bayt istemciden gitti ({_service})");
        }
    }

    internal static string Mask(string text)
    {
        // Seri numarasını kaydedilmeden önce gizle.
        text = Regex.Replace(text, @"(host:transport:|host-serial:|host:tport:serial:)([^:\s]+)", "$1********");
        // Hides any run of twelve or more digits, whichever request or path it appears in.
        text = Regex.Replace(text, @"\d{12,}", "************");
        return text;
    }

    internal static string Printable(byte[] data, int offset, int count, int max)
    {
        var sb = new StringBuilder();
        // Only the first max bytes are rendered; callers append the full byte count themselves
        // where needed.
        var n = Math.Min(count, max);
        for (var i = 0; i < n; i++)
        {
            var b = data[offset + i];
            // Example: bytes "ok\n" followed by 0x01 render as "ok / " and trim to "ok /"; other
            // control bytes are dropped and bytes from 128 up show as a middle dot.
            if (b is >= 32 and < 127) sb.Append((char)b);
            else if (b == 10) sb.Append(" / ");
            else if (b == 9) sb.Append(' ');
            else if (b >= 128) sb.Append('·');
        }
        return sb.ToString().Trim();
    }
}
