// The scripts' jobs, driven as example/ drives them, run by the README's test command with the
// stand-in serial ports ttyUSB0 and ttyUSB1 of stubs/serial-device. The tests share fixed ports, those
// serial ports and standard output, so they run one at a time.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SignalkServer.Server;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the key-command script over TCP and UDP and the serial script over two ports, then checks
/// what reaches sockets and the console log. The constructor sends all console output to one shared
/// in-memory log, and Logged polls it to wait on other threads' work. StartKeys and Frame repeat
/// the example's host steps: set mode, send Start, then set the frame's keys and send Update.
/// Dispose quits whatever script a test started, so ports are free for the next test.
/// </summary>
public class ScriptTests : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter output;
    private tcpserver keys;
    private SimpleSerialServer serial;
    private int tags;

    public ScriptTests()
    {
        output = TextWriter.Synchronized(log);
        Console.SetOut(output);
        // Two empty frames clear both the held and the previous set, so no key from an earlier
        // test counts as pressed or released.
        Input.BeginFrame();
        Input.BeginFrame();
    }

    public void Dispose()
    {
        // Either field may stay null, since each test starts only one script.
        keys?.SendMessage("OnApplicationQuit");
        serial?.Stop();
    }

    private string Log()
    {
        // Locks the writer that the scripts log through, so a line being written on another thread
        // is not read half done.
        lock (output) return log.ToString();
    }

    // Waits up to 10 s for the line to be logged that many times, doing meanwhile before each look.
    private bool Logged(string line, int times = 1, Action meanwhile = null)
    {
        // The sleep sits in the increment, so 50 tries of 200 ms make the 10 s. Each look counts
        // whole log lines that match exactly.
        for (int i = 0; i < 50; i++, Thread.Sleep(200))
        {
            meanwhile?.Invoke();
            if (Log().Split(Environment.NewLine).Count(l => l == line) >= times) return true;
        }
        return false;
    }

    private void StartKeys(string mode)
    {
        keys = new tcpserver();
        typeof(tcpserver).GetField("mode", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(keys, Enum.Parse<TransmissionMode>(mode));
        keys.SendMessage("Start");
    }

    private void Frame(params KeyCode[] held)
    {
        Input.BeginFrame(held);
        keys.SendMessage("Update");
    }

    [Fact]
    public void KeyCommandsGoOverTcpToTheNewestClientUntilQuit()
    {
        StartKeys("tcp");
        Assert.True(Logged("Waiting for a connection... "));
        Frame(KeyCode.W);
        Frame();
        using var older = new TcpClient("127.0.0.1", 13000);
        using var newest = new TcpClient("127.0.0.1", 13000);
        // A third wait message means both clients were accepted and the server is listening again.
        Assert.True(Logged("Waiting for a connection... ", 3));
        // R is not checked by the script and sends nothing.
        Frame(KeyCode.Q, KeyCode.Space, KeyCode.R, KeyCode.UpArrow);
        // Keeping UpArrow held for one more frame puts its release after those of Q and Space.
        Frame(KeyCode.UpArrow);
        Frame();
        newest.ReceiveTimeout = 5000;
        var reader = new StreamReader(newest.GetStream());
        var expected = new[] { "pressed/q", "pressed/space", "pressed/up", "released/q", "released/space", "released/up" };
        Assert.Equal(expected, expected.Select(_ => reader.ReadLine()).ToArray());
        // The older client got nothing, so commands go only to the newest one.
        Assert.Equal(0, older.Available);

        keys.SendMessage("OnApplicationQuit");
        Assert.True(Logged("dentro del finally"));
        // The refused connection shows the listener was closed on quit.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 13000));
    }

    [Fact]
    public void KeyCommandsGoOverUdpToTheAnnouncerUntilQuit()
    {
        using var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 13000));
        device.Client.ReceiveTimeout = 5000;
        StartKeys("udp");
        // Waits until the script listens on UDP 25000 before the device sends to it.
        Assert.True(SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == 25000), 5000));
        Frame(KeyCode.W);
        Frame();
        device.Send(new byte[] { 1 }, 1, "127.0.0.1", 25000);
        var udpServer = typeof(tcpserver).GetField("udpServer", BindingFlags.Instance | BindingFlags.NonPublic);
        // The datagram is taken as received once the script has set udpServer, and only then are
        // keys pressed.
        Assert.True(SpinWait.SpinUntil(() => udpServer.GetValue(keys) != null, 5000));
        Frame(KeyCode.Q, KeyCode.R, KeyCode.LeftArrow);
        Frame();
        var from = new IPEndPoint(IPAddress.Any, 0);
        var expected = new[] { "pressed/q", "pressed/left", "released/q", "released/left" };
        Assert.Equal(expected, expected.Select(_ => Encoding.ASCII.GetString(device.Receive(ref from))).ToArray());

        keys.SendMessage("OnApplicationQuit");
        Assert.True(Logged("closing udp"));
        // Binding 25000 again succeeds only if quitting released the port.
        new UdpClient(25000).Dispose();
    }

    private static void Write(string port, string line) => File.WriteAllText("/tmp/" + port, line + "\n");

    // Writes a new line that starts with A to the port until it is read, so the port is open then.
    private bool Opened(string port)
    {
        // The tag grows with each call, so an earlier line is never mistaken for this one. The
        // wait is for two matching log lines.
        var line = "A" + ++tags + "-" + port;
        return Logged("Read from COM: " + line, 2, () => Write(port, line));
    }

    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int ioctl(int fd, ulong request, int arg);
    [DllImport("libc")] private static extern int close(int fd);

    // Hangs the port up (TIOCVHANGUP, opened O_RDWR | O_NOCTTY), so its reader fails as when the
    // device is unplugged; the device is back at once.
    private static void Unplug(string port)
    {
        int fd = open("/dev/" + port, 2 | 0x100);
        Assert.Equal(0, ioctl(fd, 0x5437, 0));
        close(fd);
    }

    [Fact]
    public void SerialLinesAreReadUntilThreeOtherLinesOrSilenceRemoveTheirPortAlone()
    {
        serial = new SimpleSerialServer();
        serial.SendMessage("Start");
        foreach (var (gone, other) in new[] { ("ttyUSB0", "ttyUSB1"), ("ttyUSB1", "ttyUSB0") })
        {
            Assert.True(Opened(gone));
            Assert.True(Opened(other));
            // These lines do not start with A, so they count toward closing this port.
            foreach (var line in new[] { "-x", "-y", "-z" }) Write(gone, gone + line);
            Assert.True(Logged("Read from COM: " + gone + "-z"));
            // The other port is still read while this one is closed.
            Assert.True(Opened(other) && Opened(other));
            // The port that was closed opens again.
            Assert.True(Opened(gone));
        }
        // An empty line before the next A line does not stop the port from being read.
        Write("ttyUSB0", "\nA-after-empty");
        Assert.True(Logged("Read from COM: A-after-empty", 2));
        Unplug("ttyUSB1");
        Assert.True(Opened("ttyUSB1"));
        // After the hangup ttyUSB1 reopens, while ttyUSB0, left silent, is closed with a timeout.
        Assert.True(Logged("System.TimeoutException Closed /dev/ttyUSB0"));
    }

    [Fact]
    public void NothingIsReadAfterStop()
    {
        serial = new SimpleSerialServer();
        serial.SendMessage("Start");
        Assert.True(Opened("ttyUSB0"));
        Assert.True(Opened("ttyUSB1"));
        serial.Stop();
        // Gives the reader threads time to end before the late lines are written.
        Thread.Sleep(2500);
        Write("ttyUSB0", "A-late");
        Write("ttyUSB1", "A-late");
        Thread.Sleep(1000);
        Assert.DoesNotContain("A-late", Log());
    }
}
