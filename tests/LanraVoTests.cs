using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanraVo;
using Xunit;

public class LanraVoTests
{
    // L1: the add-ons of a folder are found by contract name (case ignored) and created.
    [Fact]
    public void PluginManagerFindsAndCreatesAddOns()
    {
        string folder = Path.Combine(Path.GetTempPath(), "lanravo-" + Guid.NewGuid().ToString("N"));
        string empty = Path.Combine(folder, "empty");
        Directory.CreateDirectory(empty);
        try
        {
            File.Copy(typeof(PluginManager).Assembly.Location, Path.Combine(folder, "LanraVo.dll"));
            var transmitters = PluginManager.LoadPlugins(folder, "IRTransmitter");
            Assert.Equal(new[] { "LanraVo.GC100" }, transmitters.Select(p => p.TypeName));
            Assert.Equal(new[] { "LanraVo.GCIRL" }, PluginManager.LoadPlugins(folder, "IRReceiver").Select(p => p.TypeName));
            Assert.Equal(new[] { "LanraVo.ControlThink" }, PluginManager.LoadPlugins(folder, "lighting").Select(p => p.TypeName));
            Assert.Equal(new[] { "LanraVo.GC100", "LanraVo.GCIRL" },
                PluginManager.LoadPlugins(folder, "IRTransmitter", "IRReceiver").Select(p => p.TypeName).OrderBy(n => n));
            Assert.IsAssignableFrom<IRTransmitter>(PluginManager.CreateInstance(transmitters[0]));
            Assert.Empty(PluginManager.LoadPlugins(empty, "IRTransmitter"));
        }
        finally { Directory.Delete(folder, true); }
    }

    // L2: each send is one sendir line to the gateway, the id rising from 0; an unreachable gateway gives its error.
    [Fact]
    public void GC100SendsSendirLines()
    {
        var listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var gc100 = (IRTransmitter)PluginManager.CreateInstance(PluginManager.LoadPlugins(Path.GetDirectoryName(typeof(PluginManager).Assembly.Location), "IRTransmitter")[0]);
        Assert.True(gc100.Initialize("127.0.0.1", port));
        using (TcpClient gateway = listener.AcceptTcpClient())
        {
            Assert.Equal("", gc100.SendCommand(38000, 1, 2, "343,171,\r21,64AB"));
            Assert.Equal("", gc100.SendCommand(40000, 3, 1, "100,200"));
            gateway.ReceiveTimeout = 5000;
            var text = new StringBuilder();
            var buffer = new byte[256];
            while (text.ToString().Count(c => c == '\r') < 2)
                text.Append(Encoding.UTF8.GetString(buffer, 0, gateway.GetStream().Read(buffer, 0, buffer.Length)));
            Assert.Equal("sendir,2:1,0,38000,2,343,171,21,64AB\rsendir,2:3,1,40000,1,100,200\r", text.ToString());
        }
        listener.Stop();

        var unreachable = (IRTransmitter)new GC100();
        Assert.False(unreachable.Initialize("127.0.0.1", port));
        Assert.NotEqual("", unreachable.SendCommand(38000, 1, 1, "1,2"));
    }

    // L3: a GC-IRL capture read from the port COM<n> (a file in the working folder) gives its frequency
    // and the pulse pairs with the letter references expanded.
    [Fact]
    public void GCIRLLearnsCaptureFromPort()
    {
        int n = 40000 + new Random().Next(10000);
        string port = Path.Combine(Environment.CurrentDirectory, "COM" + n);
        File.WriteAllText(port, "GC-IRL,38000,343,171,21,21,21,64BBCBC,21,1000\r");
        try
        {
            var gcirl = (IRReceiver)PluginManager.CreateInstance(PluginManager.LoadPlugins(Path.GetDirectoryName(typeof(PluginManager).Assembly.Location), "IRReceiver")[0]);
            Assert.True(gcirl.Initialize(n));
            Assert.Equal(new[] { "38000", "343,171,21,21,21,64,21,21,21,21,21,64,21,21,21,64,21,1000" }, gcirl.LearnCommand());
        }
        finally { File.Delete(port); }
    }

    // L4: the lighting add-on through its contract.
    [Fact]
    public void ControlThinkThroughLighting()
    {
        var lighting = (Lighting)PluginManager.CreateInstance(PluginManager.LoadPlugins(Path.GetDirectoryName(typeof(PluginManager).Assembly.Location), "Lighting")[0]);
        lighting.database = "lights.db";
        Assert.True(lighting.Initialize());
        Assert.True(lighting.Connect());
        Assert.Equal(0, lighting.AddDevice());
        Assert.Equal(0, lighting.RemoveDevice());
        Assert.True(lighting.UpdateDevices());
        Assert.True(lighting.Disconnect());
    }
}
