// Stand-in of the Torch dedicated server host: it loads the plugin, raises the session events, runs
// game-thread work under one lock and dispatches typed commands like Torch's command manager. Not the real Torch.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Torch.API;
using Torch.API.Session;
using Torch.Commands;

namespace Torch.Server
{
    public sealed class TorchServer : ITorchBase, ITorchSession, IDisposable
    {
        private readonly object gameThread = new object();
        private readonly List<Tuple<string, string, MethodInfo>> commands = new List<Tuple<string, string, MethodInfo>>();

        public TorchServer(Assembly pluginAssembly, string instancePath)
        {
            foreach (var type in pluginAssembly.GetTypes().Where(item => typeof(CommandModule).IsAssignableFrom(item) && !item.IsAbstract))
                foreach (var method in type.GetMethods())
                {
                    var command = method.GetCustomAttribute<CommandAttribute>();
                    if (command != null) commands.Add(Tuple.Create(type.GetCustomAttribute<CategoryAttribute>()?.Name ?? string.Empty, command.Name, method));
                }
            Plugin = (TorchPluginBase)Activator.CreateInstance(pluginAssembly.GetTypes().First(item => typeof(TorchPluginBase).IsAssignableFrom(item) && !item.IsAbstract));
            Plugin.StoragePath = System.IO.Path.GetFullPath(instancePath);
            Plugin.Init(this);
        }

        public event Action SessionLoaded;
        public event Action SessionUnloaded;
        public TorchPluginBase Plugin { get; }
        public float SimulationRatio { get; set; } = 1f;
        public TorchSessionState State { get; private set; } = TorchSessionState.Unloaded;
        public ITorchSession CurrentSession => State == TorchSessionState.Unloaded ? null : this;

        /// <summary>
        /// This stub runs the action at once on the calling thread under one lock and ignores
        /// timeoutMs and caller. Torch instead hands the action to the game thread and blocks until
        /// it has run there.
        /// </summary>
        public void InvokeBlocking(Action action, int timeoutMs = -1, string caller = "")
        {
            lock (gameThread) action();
        }

        public void LoadWorld(string path) => InvokeBlocking(WorldFile.Read(path).Apply);

        public void Load()
        {
            State = TorchSessionState.Loaded;
            SessionLoaded?.Invoke();
        }

        public void Unload()
        {
            State = TorchSessionState.Unloaded;
            SessionUnloaded?.Invoke();
        }

        /// <summary>Runs one console line: a !command, or simspeed, world, load or unload; returns what was printed.</summary>
        public string Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return string.Empty;
            if (words[0].StartsWith("!")) return Dispatch(line.Trim().Substring(1));
            switch (words[0].ToLowerInvariant())
            {
                case "simspeed": SimulationRatio = float.Parse(words[1], CultureInfo.InvariantCulture); return "SimulationRatio = " + SimulationRatio.ToString(CultureInfo.InvariantCulture);
                case "world": LoadWorld(words[1]); return "World loaded: " + words[1];
                case "load": Load(); return "Session loaded";
                case "unload": Unload(); return "Session unloaded";
                default: return "Unknown console word. Use !<category> <command>, simspeed <ratio>, world <file>, load, unload or quit.";
            }
        }

        private string Dispatch(string text)
        {
            var tokens = Regex.Matches(text, "\"([^\"]*)\"|(\\S+)").Cast<Match>().ToList();
            if (tokens.Count == 0) return string.Empty;
            var category = commands.Where(item => string.Equals(item.Item1, Value(tokens[0]), StringComparison.OrdinalIgnoreCase)).ToList();
            for (int count = tokens.Count - 1; count >= 1; count--)
            {
                string name = string.Join(" ", tokens.Skip(1).Take(count).Select(Value));
                var command = category.FirstOrDefault(item => string.Equals(item.Item2, name, StringComparison.OrdinalIgnoreCase));
                if (command != null) return Invoke(command, tokens.Skip(1 + count).Select(Value).ToList(), text.Substring(tokens[count].Index + tokens[count].Length).Trim());
            }
            return "Unknown command: !" + text;
        }

        private string Invoke(Tuple<string, string, MethodInfo> command, List<string> args, string rawArgs)
        {
            var parameters = command.Item3.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i >= args.Count)
                {
                    if (!parameters[i].HasDefaultValue) return "Usage: !" + command.Item1 + " " + command.Item2 + " " + string.Join(" ", parameters.Select(item => "<" + item.Name + ">"));
                    values[i] = parameters[i].DefaultValue;
                    continue;
                }
                try { values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType, CultureInfo.InvariantCulture); }
                catch (Exception) { return "Invalid value '" + args[i] + "' for <" + parameters[i].Name + ">."; }
            }
            var responses = new List<string>();
            lock (gameThread)
            {
                var module = (CommandModule)Activator.CreateInstance(command.Item3.DeclaringType);
                module.Context = new CommandContext { RawArgs = rawArgs, Output = responses.Add };
                try { command.Item3.Invoke(module, values); }
                catch (TargetInvocationException ex) { responses.Add("Command failed: " + ex.InnerException); }
            }
            return string.Join("\n", responses);
        }

        private static string Value(Match match) => match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;

        public void Dispose() => Plugin.Dispose();
    }
}
