using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanraVo;
using Xunit;

public class LanraVoTests
{
    // The add-ons of a folder are found by contract name (case ignored) and created.
    [Fact]
    public void PluginManagerFindsAndCreatesAddOns()
    {
        // A Guid-named folder keeps runs apart; its "empty" subfolder holds no assembly at all.
        string folder = Path.Combine(Path.GetTempPath(), "lanravo-" + Guid.NewGuid().ToString("N"));
        string empty = Path.Combine(folder, "empty");
        Directory.CreateDirectory(empty);
        try
        {
            // The copied LanraVo assembly is the only file to scan, so each contract is expected
            // to match exactly one type in it.
            File.Copy(typeof(PluginManager).Assembly.Location, Path.Combine(folder, "LanraVo.dll"));
            var transmitters = PluginManager.LoadPlugins(folder, "IRTransmitter");
            Assert.Equal(new[] { "LanraVo.GC100" }, transmitters.Select(p => p.TypeName));
            Assert.Equal(new[] { "LanraVo.GCIRL" }, PluginManager.LoadPlugins(folder, "IRReceiver").Select(p => p.TypeName));
            // The contract name is "Lighting" elsewhere; the lower-case "lighting" here is what
            // checks that case is ignored.
            Assert.Equal(new[] { "LanraVo.ControlThink" }, PluginManager.LoadPlugins(folder, "lighting").Select(p => p.TypeName));
            // Two contract names give both matches; they are sorted because the test does not
            // depend on the order LoadPlugins returns them in.
            Assert.Equal(new[] { "LanraVo.GC100", "LanraVo.GCIRL" },
                PluginManager.LoadPlugins(folder, "IRTransmitter", "IRReceiver").Select(p => p.TypeName).OrderBy(n => n));
            Assert.IsAssignableFrom<IRTransmitter>(PluginManager.CreateInstance(transmitters[0]));
            // A folder with no assemblies gives an empty list rather than an error.
            Assert.Empty(PluginManager.LoadPlugins(empty, "IRTransmitter"));
        }
        finally { Directory.Delete(folder, true); }
    }

    // Each send is one sendir line to the gateway, the id rising from 0; an unreachable gateway gives its error.
    [Fact]
    public void GC100SendsSendirLines()
    {
        // Port 0 lets the system pick a free port, which is then read back from the bound
        // endpoint.
        var listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var gc100 = (IRTransmitter)PluginManager.CreateInstance(PluginManager.LoadPlugins(Path.GetDirectoryName(typeof(PluginManager).Assembly.Location), "IRTransmitter")[0]);
        // Initialize connects at once, since the listener already queues the connection that
        // AcceptTcpClient takes next.
        Assert.True(gc100.Initialize("127.0.0.1", port));
        using (TcpClient gateway = listener.AcceptTcpClient())
        {
            // An empty string means success. The carriage return inside the data is expected to be
            // dropped, and the second argument goes after "2:" while the third follows the
            // frequency; for example (38000, 1, 2, ...) with id 0 gives
            // "sendir,2:1,0,38000,2,343,171,21,64AB\r".
            Assert.Equal("", gc100.SendCommand(38000, 1, 2, "343,171,\r21,64AB"));
            Assert.Equal("", gc100.SendCommand(40000, 3, 1, "100,200"));
            gateway.ReceiveTimeout = 5000;
            var text = new StringBuilder();
            var buffer = new byte[256];
            // TCP may split or merge the two lines, so the test reads until two carriage returns
            // arrive, and the 5-second timeout turns a missing line into a failure instead of a
            // hang.
            while (text.ToString().Count(c => c == '\r') < 2)
                text.Append(Encoding.UTF8.GetString(buffer, 0, gateway.GetStream().Read(buffer, 0, buffer.Length)));
            Assert.Equal("sendir,2:1,0,38000,2,343,171,21,64AB\rsendir,2:3,1,40000,1,100,200\r", text.ToString());
        }
        // The gateway dropped the connection: a later command connects again and arrives.
        for (int i = 0; i < 5 && !listener.Pending(); i++)
        {
            // Leaving the using block closed the gateway side. A send into the dead socket may
            // throw SocketException or seem to succeed, so the test retries up to five times, 100
            // ms apart, until a new connection waits.
            try { gc100.SendCommand(38000, 1, 1, "1,2"); } catch (SocketException) { }
            Thread.Sleep(100);
        }
        Assert.True(listener.Pending(), "no reconnect");
        using (TcpClient gateway = listener.AcceptTcpClient())
        {
            gateway.ReceiveTimeout = 5000;
            var buffer = new byte[256];
            string line = Encoding.UTF8.GetString(buffer, 0, gateway.GetStream().Read(buffer, 0, buffer.Length));
            // The id is matched loosely because the failed attempts before the reconnect may each
            // have used one.
            Assert.Matches(@"^sendir,2:1,\d+,38000,1,1,2\r$", line);
        }
        listener.Stop();

        // Created directly, without the plugin manager; the listener is stopped, so the port
        // refuses connections.
        var unreachable = (IRTransmitter)new GC100();
        Assert.False(unreachable.Initialize("127.0.0.1", port));
        // An unreachable gateway yields a non-empty error text rather than an exception.
        Assert.NotEqual("", unreachable.SendCommand(38000, 1, 1, "1,2"));
    }

    // A GC-IRL capture read from the port COM<n> (a file in the working folder) gives its frequency
    // and the pulse pairs with the letter references expanded.
    [Fact]
    public void GCIRLLearnsCaptureFromPort()
    {
        // A random number from 40000 to 49999 makes a clash with a COM file left from an earlier
        // run unlikely.
        int n = 40000 + new Random().Next(10000);
        string port = Path.Combine(Environment.CurrentDirectory, "COM" + n);
        File.WriteAllText(port, "GC-IRL,38000,343,171,21,21,21,64BBCBC,21,1000\r");
        try
        {
            var gcirl = (IRReceiver)PluginManager.CreateInstance(PluginManager.LoadPlugins(Path.GetDirectoryName(typeof(PluginManager).Assembly.Location), "IRReceiver")[0]);
            Assert.True(gcirl.Initialize(n));
            // The result holds the frequency and the pulse list. As the expected value shows,
            // letters name earlier distinct pairs in order of first appearance: A is 343,171, B is
            // 21,21 and C is 21,64, so "64BBCBC" expands to 64 followed by B, B, C, B, C.
            Assert.Equal(new[] { "38000", "343,171,21,21,21,64,21,21,21,21,21,64,21,21,21,64,21,1000" }, gcirl.LearnCommand());
            // A stray byte before the header is dropped.
            File.WriteAllText(port, "\nGC-IRL,40000,100,200\r");
            // The read runs on a task with a 10-second limit, so a LearnCommand that never finds
            // the end fails the test instead of blocking it.
            var learn = Task.Run(() => gcirl.LearnCommand());
            Assert.True(learn.Wait(10000), "no end");
            Assert.Equal(new[] { "40000", "100,200" }, learn.Result);
        }
        finally { File.Delete(port); }
    }

    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int symlink(string target, string path);
    [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] static extern int close(int fd);

    /// <summary>
    /// Runs "stty -F &lt;tty&gt; &lt;settings&gt;" and returns its trimmed output; with "speed"
    /// that output is the line's current baud rate.
    /// </summary>
    static string Stty(string tty, string settings)
    {
        using (var stty = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("stty", "-F " + tty + " " + settings) { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string output = stty.StandardOutput.ReadToEnd().Trim();
            stty.WaitForExit();
            return output;
        }
    }

    // On a serial line (a pty) left at 4800 baud: the GC-IRL's 9600 baud is set before the capture is read.
    [Fact]
    public void GCIRLSetsThePortTo9600Baud()
    {
        // Opens the master side of a pseudo-terminal; grantpt and unlockpt make its slave usable,
        // and ptsname gives the slave's path.
        int master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
        Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
        string slave = Marshal.PtrToStringAnsi(ptsname(master));
        // The slave starts at 4800 baud, so a later reading of 9600 can only come from the GCIRL.
        // Raw mode with no echo passes the capture bytes through unchanged.
        Stty(slave, "4800 raw -echo");
        int n = 50000 + new Random().Next(10000);
        string port = Path.Combine(Environment.CurrentDirectory, "COM" + n);
        // COM<n> in the working folder now leads to the pty slave, so the GCIRL opens a real
        // serial line.
        Assert.Equal(0, symlink(slave, port));
        try
        {
            var gcirl = (IRReceiver)new GCIRL();
            gcirl.Initialize(n);
            var learn = Task.Run(() => gcirl.LearnCommand());
            // The pause lets LearnCommand open and set up the port before the capture is written
            // to the master.
            Thread.Sleep(1000);
            byte[] capture = Encoding.ASCII.GetBytes("GC-IRL,38000,343,171\r");
            write(master, capture, (IntPtr)capture.Length);
            Assert.True(learn.Wait(10000), "no capture");
            Assert.Equal(new[] { "38000", "343,171" }, learn.Result);
            // Checked only after the capture has been read, so the GCIRL has set the speed by
            // then.
            Assert.Equal("9600", Stty(slave, "speed"));
        }
        finally
        {
            // Deleting removes only the symlink; closing the master releases the pseudo-terminal.
            File.Delete(port);
            close(master);
        }
    }

    // The lighting add-on through its contract.
    [Fact]
    public void ControlThinkThroughLighting()
    {
        var lighting = (Lighting)PluginManager.CreateInstance(PluginManager.LoadPlugins(Path.GetDirectoryName(typeof(PluginManager).Assembly.Location), "Lighting")[0]);
        // The database field is set before Initialize. Each call is then expected to succeed, and
        // AddDevice and RemoveDevice are expected to return 0.
        lighting.database = "lights.db";
        Assert.True(lighting.Initialize());
        Assert.True(lighting.Connect());
        Assert.Equal(0, lighting.AddDevice());
        Assert.Equal(0, lighting.RemoveDevice());
        Assert.True(lighting.UpdateDevices());
        Assert.True(lighting.Disconnect());
    }
}
