using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EvtaNia;
using Torch.Server;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ProfilerPlus.Tests
{
    /// <summary>The plugin on a temporary instance folder, started by the stand-in server as Torch would.</summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Written in single quotes, which the constructor turns into double quotes. Big Miner and
        /// Small Arm share group g, and Old Wreck is static with no owner. Big Miner holds five
        /// functional blocks: three drills, one stator and one programmable block.
        /// </summary>
        public const string SmallWorld = @"<World><FloatingObjects>2</FloatingObjects><Characters>1</Characters><Voxels>1</Voxels>
<Players><Player IdentityId='11' SteamId='76561198000000011' Name='Alice' Faction='ORE' Online='true'/></Players>
<Grids><Grid EntityId='501' Name='Big Miner' Owner='11' LinearSpeed='20' Pcu='9000' Blocks='1200' Group='g'><Block Type='ShipDrill' Count='3'/><Block Type='MotorStator'/><Block Type='ProgrammableBlock'/></Grid>
<Grid EntityId='502' Name='Small Arm' Owner='11' Group='g' Pcu='50' Blocks='10'/><Grid EntityId='503' Name='Old Wreck' Static='true' Pcu='20' Blocks='5'/></Grids></World>";

        /// <summary>
        /// A fresh GUID per host, so each host's folder is separate from every other host's.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "profilerplus-" + Guid.NewGuid().ToString("N"));
        private readonly string world;

        public Host(string settings = "", string worldXml = SmallWorld, string rawConfig = null)
        {
            Directory.CreateDirectory(Folder);
            world = Path.Combine(Folder, "world.xml");
            File.WriteAllText(world, worldXml.Replace('\'', '"'));
            // Unless the caller's settings include their own Enabled element, Enabled false is
            // added; CpuWarningPercent 100 always comes before the caller's settings. Passing
            // rawConfig replaces the whole file content.
            File.WriteAllText(Path.Combine(Folder, "DORTATIA-ProfilerPlus.cfg"), rawConfig ?? "<ProfilerPlusConfig>" + (settings.Contains("<Enabled>") ? "" : "<Enabled>false</Enabled>") + "<CpuWarningPercent>100</CpuWarningPercent>" + settings + "</ProfilerPlusConfig>");
            Start();
        }

        public TorchServer Server { get; private set; }
        public EvtaNiaPlugin Plugin => (EvtaNiaPlugin)Server.Plugin;
        public string Config => Path.Combine(Folder, "DORTATIA-ProfilerPlus.cfg");

        public void Start()
        {
            Server = new TorchServer(typeof(EvtaNiaPlugin).Assembly, Folder);
            Server.LoadWorld(world);
            Server.Load();
        }

        public void Restart()
        {
            // The instance folder is kept, so files written before the restart are still there.
            Server.Dispose();
            Start();
        }

        /// <summary>Runs console lines in order and returns what the last one printed.</summary>
        public string Run(params string[] lines) => lines.Select(Server.Execute).ToList().Last();

        /// <summary>
        /// Path of a file inside the plugin's data folder within this instance.
        /// </summary>
        public string Data(string name) => Path.Combine(Folder, "DORTATIA-ProfilerPlusData", name);

        public void Dispose()
        {
            Server.Dispose();
            // An IOException while deleting is ignored; any other exception still fails the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>A loopback webhook endpoint that records each POST as "path body".</summary>
    internal sealed class Receiver : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentQueue<string> Posts = new ConcurrentQueue<string>();
        public int Status = 204;

        public Receiver()
        {
            // Binding to port 0 makes the system pick a free port, which the HTTP listener then
            // takes over.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // The loop runs in the background until the listener closes, at which point
            // GetContextAsync throws and the loop returns.
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                    using (var reader = new StreamReader(context.Request.InputStream)) Posts.Enqueue(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    // Read on each request, so a test can change the reply status partway through.
                    context.Response.StatusCode = Status;
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Adds "main" to the base URL, so posts to it are recorded as "/main &lt;body&gt;".
        /// </summary>
        public string Settings(string extra = "") => "<EnableDiscordWebhook>true</EnableDiscordWebhook><DiscordWebhookUrl>" + Url + "main</DiscordWebhookUrl>" + extra;

        public string All() => string.Join("\n", Posts);

        public void Dispose() => listener.Close();
    }
}
