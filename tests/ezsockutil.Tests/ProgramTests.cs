/*
 * Drives the ezsockutil command end to end and checks what it leaves behind in two files: the WMI
 * repository lines, read by Instance, and the registry XML under HOME, read by Registry. Start
 * launches the program with the test's environment, and Run waits for it and returns its standard
 * output. Some tests first edit their own repository copy to set up the machine state they need.
 * The global test instead streams output while the program keeps running, then ends it with a
 * separate stop run.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ezsockutil.Tests;

// Runs the program as a user does, through stubs/ezsockutil, each test with its own HOME and its own copy of
// the sample machine stubs/wmi.txt. One class, so the tests never run in parallel: stop ends every ezsockhook.exe.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// Five levels above the test output folder; the stubs paths are resolved against it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    readonly string home = Directory.CreateTempSubdirectory().FullName;
    string Repository => Path.Combine(home, "wmi.txt");
    /// <summary>
    /// The file where Mono's registry keeps the current user's internet settings values under HOME;
    /// it does not exist until the program writes one.
    /// </summary>
    string RegistryFile => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/internet settings/values.xml");

    public ProgramTests() => File.Copy(Path.Combine(Root, "stubs/wmi.txt"), Repository);

    public void Dispose() => Directory.Delete(home, true);

    Process Start(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(Root, "stubs/ezsockutil"), args) { RedirectStandardOutput = true };
        start.Environment["HOME"] = home;
        start.Environment["WMI_REPOSITORY"] = Repository;
        return Process.Start(start)!;
    }

    string Run(params string[] args)
    {
        using var process = Start(args);
        // Output is read to the end before waiting, so a full pipe buffer cannot leave the child
        // blocked while the test waits for it to exit.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// Single throws when no line or more than one line contains the text, so the field must pick
    /// out exactly one instance, as "ServiceName=tap0901" does.
    /// </summary>
    string Instance(string field) => File.ReadAllLines(Repository).Single(line => line.Contains(field));

    /// <summary>
    /// Throws when the file is missing or has no value element, or more than one, with that name.
    /// </summary>
    string Registry(string name) => XDocument.Load(RegistryFile).Root!.Elements("value").Single(v => (string?)v.Attribute("name") == name).Value;

    [Fact]
    public void NormalTurnsTheProxyOnAndPointsDnsAtThisMachine()
    {
        Run("normal");
        Assert.Equal("1", Registry("ProxyEnable"));
        Assert.Equal("socks=127.0.0.1:9999", Registry("ProxyServer"));
        Assert.Contains("\tDNSServerSearchOrder={127.0.0.1}", Instance("ServiceName=e1dexpress"));
        Assert.Contains("\tDescription=TAP-Windows", Instance("ServiceName=tap0901"));
    }

    [Fact]
    public void GlobalRunsTheHookOnTheTapUntilStopEndsItThenRollsBack()
    {
        // The trailing tab makes only the field whose whole value is Ethernet match, so
        // "NetConnectionID=Ethernet 2" is left alone. The new name has spaces, which the netsh
        // assertions below expect to see quoted.
        File.WriteAllText(Repository, File.ReadAllText(Repository).Replace("NetConnectionID=Ethernet\t", "NetConnectionID=Local Area Connection\t"));
        using var global = Start("global", "203.0.113.7");
        var output = new StringBuilder();
        // The handler runs on another thread, so every read and write of the builder takes the
        // same lock.
        global.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        global.BeginOutputReadLine();
        string Output() { lock (output) return output.ToString(); }
        // Global does not exit by itself, so the test polls for up to 30 seconds until the hook's
        // command line appears.
        for (var waited = Stopwatch.StartNew(); !Output().Contains("ezsockhook.exe --tundev") && waited.Elapsed.TotalSeconds < 30;)
        {
            Thread.Sleep(100);
        }
        Assert.Contains("\tIPAddress={192.168.189.1}\tIPSubnet={255.255.255.0}", Instance("ServiceName=tap0901"));
        Assert.Contains("netsh interface ip set interface \"Local Area Connection\" ignoredefaultroutes=enabled", Output());
        Assert.Contains("route add 203.0.113.7 192.0.2.1 metric 5 if 12", Output());
        Assert.Contains("route add 0.0.0.0 mask 0.0.0.0 192.168.189.2 metric 6 if 21", Output());
        Assert.Contains("ezsockhook.exe --tundev tap0901:Ethernet 2:192.168.189.1:192.168.189.0:255.255.255.0 ", Output());
        Assert.False(global.HasExited);

        Run("stop");
        Assert.True(global.WaitForExit(30000));
        // The call without a timeout also waits until the asynchronous output handler has received
        // all redirected output, so Output is complete below.
        global.WaitForExit();
        // Only text printed after the hook started, so the disabled line must come from the
        // rollback.
        string afterHook = Output().Substring(Output().IndexOf("--tundev"));
        Assert.Contains("netsh interface ip set interface \"Local Area Connection\" ignoredefaultroutes=disabled", afterHook);
        Assert.Contains("\tDNSServerSearchOrder={8.8.8.8,8.8.4.4}", Instance("ServiceName=e1dexpress"));
    }

    [Fact]
    public void StopTurnsTheProxyOffAndRestoresDns()
    {
        Run("stop");
        Assert.Equal("0", Registry("ProxyEnable"));
        Assert.Contains("\tDNSServerSearchOrder={8.8.8.8,8.8.4.4}", Instance("ServiceName=e1dexpress"));
    }

    [Fact]
    public void WithoutAConnectedPhysicalAdapterNothingChanges()
    {
        // With status 2 changed to 7, the program sees no connected adapter; it must print
        // nothing, leave the repository byte for byte unchanged and never create the registry
        // file.
        File.WriteAllText(Repository, File.ReadAllText(Repository).Replace("NetConnectionStatus=2", "NetConnectionStatus=7"));
        string before = File.ReadAllText(Repository);
        Assert.Equal("", Run("normal"));
        Assert.Equal(before, File.ReadAllText(Repository));
        Assert.False(File.Exists(RegistryFile));
    }

    [Fact]
    public void RoutePrintsARouteThroughTheGatewayForEachRange()
    {
        string output = Run("route", "1.0.1.0", "1.0.3.255", "10.0.0.0", "10.255.255.255", "1.0.0.0", "2.255.255.255", "198.51.100.7", "198.51.100.7", ".", ".");
        Assert.Equal(new[]
        {
            "add 1.0.1.0 mask 255.255.255.0 192.0.2.1 metric 5",
            "add 1.0.2.0 mask 255.255.255.0 192.0.2.1 metric 5",
            "add 1.0.3.0 mask 255.255.255.0 192.0.2.1 metric 5",
            "add 10.0.0.0 mask 255.0.0.0 192.0.2.1 metric 5",
            "add 1.0.0.0 mask 255.0.0.0 192.0.2.1 metric 5",
            "add 2.0.0.0 mask 255.0.0.0 192.0.2.1 metric 5",
            "add 198.51.100.7 192.0.2.1 metric 5",
        }, output.Split('\n').Where(line => line.StartsWith("add ")));
    }
}
