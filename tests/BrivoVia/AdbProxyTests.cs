/*
 * Runs AdbProxy between a loopback TcpClient and a TcpListener that the test drives as the adb
 * server, and checks two things: bytes reach the other side unchanged, and the proxy writes the
 * expected lines to its log file. Each test instance has its own log path, which Dispose deletes.
 * StartAgainstPeer must run before the client connects. The server side runs on Task.Run so its
 * blocking socket calls and the test body's calls don't wait on each other. Log assertions go
 * through WaitForLog, which polls the file for a marker line.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrivoVia.App.Scanner;

namespace Security.Tests.BrivoVia;

// The app's adb traffic passes AdbProxy on its way to the adb server and is logged.
public sealed class AdbProxyTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance writes a file no other
    /// test touches.
    /// </summary>
    readonly string _log = Path.Combine(Path.GetTempPath(), $"adb-proxy-{Guid.NewGuid():N}.log");

    /// <summary>
    /// File.Delete does not throw when the file is absent, so tests that never wrote a log still
    /// dispose cleanly.
    /// </summary>
    public void Dispose() => File.Delete(_log);

    static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port, which is read back and released so it
        // can be handed to AdbProxy.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Smart-socket framing: four uppercase hex digits of the request length, then the request. For
    /// example, "sync:" becomes "0005sync:". The length counts chars, which equals bytes for ASCII.
    /// </summary>
    static byte[] Smart(string request) => Encoding.ASCII.GetBytes($"{request.Length:X4}{request}");

    /// <summary>
    /// A sync packet is a four-byte ASCII command id, then the value in BitConverter's host byte
    /// order, then an optional payload. For example, Sync("DATA", 5, "hello") gives 4 + 4 + 5 = 13
    /// bytes.
    /// </summary>
    static byte[] Sync(string command, int value, byte[]? payload = null) =>
        [.. Encoding.ASCII.GetBytes(command), .. BitConverter.GetBytes(value), .. payload ?? []];

    static byte[] ReadExactly(NetworkStream stream, int count)
    {
        var data = new byte[count];
        // Stream.ReadExactly throws if the peer closes early, so a short forward fails the test
        // instead of returning partial data.
        stream.ReadExactly(data);
        return data;
    }

    string WaitForLog(string text)
    {
        // 100 tries at 50 ms gives roughly 5 s at most.
        for (var i = 0; i < 100; i++)
        {
            var log = File.Exists(_log) ? File.ReadAllText(_log) : "";
            if (log.Contains(text)) return log;
            Thread.Sleep(50);
        }
        // After the last try the current log text is still returned, so the failing Contains
        // assertion can show what was written.
        return File.Exists(_log) ? File.ReadAllText(_log) : "";
    }

    /// <summary>A proxy in front of a TCP peer that the test plays as the adb server.</summary>
    (TcpListener Server, AdbProxy Proxy, int Listen) StartAgainstPeer()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var listen = FreePort();
        // The proxy listens on the free port and forwards each client to the listener's port,
        // logging to this test's file.
        var proxy = new AdbProxy(listen, ((IPEndPoint)server.LocalEndpoint).Port, _log);
        proxy.Start();
        return (server, proxy, listen);
    }

    [Fact]
    public async Task Forwards_a_request_and_a_sync_send_both_ways_and_logs_them_with_the_serial_masked()
    {
        var (server, proxy, listen) = StartAgainstPeer();
        // Two frames back to back: a transport selection carrying the serial, then the switch to
        // sync mode.
        byte[] request = [.. Smart("host:transport:R58M41ABCDE"), .. Smart("sync:")];
        // SEND's value of 23 is the byte length of its path-and-mode payload (8 + 9 + 5 + 1
        // characters). DATA carries the 5 bytes of "hello", and DONE carries 0.
        byte[] send = [.. Sync("SEND", 23, Encoding.UTF8.GetBytes("/sdcard/Download/x.apk,")), .. Sync("DATA", 5, "hello"u8.ToArray()), .. Sync("DONE", 0)];
        try
        {
            // The "adb server": answers each step as the real one does and hands back what it got.
            var peer = Task.Run(() =>
            {
                using var accepted = server.AcceptTcpClient();
                var stream = accepted.GetStream();
                var got = ReadExactly(stream, request.Length);
                // One OKAY for each of the two smart-socket frames.
                stream.Write("OKAYOKAY"u8);
                got = [.. got, .. ReadExactly(stream, send.Length)];
                // The sync reply is OKAY followed by a four-byte zero length.
                stream.Write([.. "OKAY"u8, 0, 0, 0, 0]);
                return got;
            });
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, listen);
            var stream = client.GetStream();
            stream.Write(request);
            Assert.Equal("OKAYOKAY", Encoding.ASCII.GetString(ReadExactly(stream, 8)));
            stream.Write(send);
            Assert.Equal([.. "OKAY"u8, 0, 0, 0, 0], ReadExactly(stream, 8));
            var forwarded = await peer.WaitAsync(TimeSpan.FromSeconds(5));
            // The server must receive exactly the client's bytes in order, with nothing added or
            // dropped by the proxy.
            Assert.Equal([.. request, .. send], forwarded);

            var log = WaitForLog("SYNC GÖNDERİM BİTTİ");
            Assert.Contains("İSTEK: host:transport:********", log);
            // The serial appears in the log only in its masked form.
            Assert.DoesNotContain("R58M41ABCDE", log);
            Assert.Contains("İSTEK: sync:", log);
            Assert.Contains("SYNC SEND: /sdcard/Download/x.apk,", log);
            // The size in the finished-send line is the sum of the DATA payloads, here 5.
            Assert.Contains("SYNC GÖNDERİM BİTTİ: /sdcard/Download/x.apk, · 5 bayt", log);
            Assert.Contains("YANIT(telefon→istemci): OKAY", log);
            Assert.Equal(1, proxy.Connections);
        }
        finally { proxy.Stop(); server.Stop(); }
    }

    [Fact]
    public async Task Bytes_that_are_no_smartsocket_request_are_passed_on_as_a_raw_stream()
    {
        var (server, proxy, listen) = StartAgainstPeer();
        try
        {
            var peer = Task.Run(() =>
            {
                using var accepted = server.AcceptTcpClient();
                return Encoding.ASCII.GetString(ReadExactly(accepted.GetStream(), 12));
            });
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, listen);
                // These 12 ASCII bytes start with "CNXN", which are not four hex digits, so they
                // cannot be read as a length prefix.
                client.GetStream().Write("CNXN garbage"u8);
                Assert.Equal("CNXN garbage", await peer.WaitAsync(TimeSpan.FromSeconds(5)));
            }
            // The client is closed at the end of the using block before the log is polled for the
            // stream total.
            var log = WaitForLog("AKIŞ TOPLAMI");
            Assert.Contains("HAM: smartsocket biçimi değil: CNXN garbage", log);
            Assert.Contains("AKIŞ TOPLAMI: 12 bayt istemciden gitti", log);
        }
        finally { proxy.Stop(); server.Stop(); }
    }

    [Fact]
    public void Without_an_adb_server_or_AdbPath_the_client_is_closed_and_the_failure_logged()
    {
        var listen = FreePort();
        // The target is a port that was just released and has no listener, so the proxy cannot
        // reach an upstream server.
        var proxy = new AdbProxy(listen, FreePort(), _log);
        proxy.Start();
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, listen);
            // A 5 s receive timeout makes a proxy that leaves the socket open fail the test
            // instead of hanging it.
            client.ReceiveTimeout = 5000;
            // Read returning 0 means the proxy closed the client's connection.
            Assert.Equal(0, client.GetStream().Read(new byte[4]));
            Assert.Contains("[bağlantı 1] HATA: gerçek adb sunucusuna bağlanılamadı", WaitForLog("HATA"));
        }
        finally { proxy.Stop(); }
    }

    [Fact]
    public void The_log_stops_growing_once_about_8_MiB_are_written()
    {
        // Ports are 0 and the proxy is never started, because Log is called directly.
        var proxy = new AdbProxy(0, 0, _log);
        var chunk = new string('x', 1024 * 1024);
        // Nine 1 MiB chunks take the file past 8 MiB. The next Log call must leave the length
        // unchanged.
        for (var i = 0; i < 9; i++) proxy.Log(1, "AKIŞ", chunk);
        var full = new FileInfo(_log).Length;
        Assert.True(full > 8 * 1024 * 1024);
        proxy.Log(1, "AKIŞ", "one more");
        Assert.Equal(full, new FileInfo(_log).Length);
    }
}
