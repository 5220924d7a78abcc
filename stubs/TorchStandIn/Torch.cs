// Stand-in of the Torch API types that the plugin calls; written from the plugin's calls, not the real Torch.
using System;
using Torch.API;
using Torch.API.Session;
using Torch.Commands.Permissions;
using VRage.Game.ModAPI;

namespace Torch
{
    public abstract class TorchPluginBase : IDisposable
    {
        public ITorchBase Torch { get; private set; }
        public string StoragePath { get; internal set; }
        public virtual void Init(ITorchBase torch) { Torch = torch; }
        public virtual void Dispose() { }
    }
}

namespace Torch.API
{
    public interface ITorchBase
    {
        event Action SessionLoaded;
        event Action SessionUnloaded;
        ITorchSession CurrentSession { get; }
        void InvokeBlocking(Action action, int timeoutMs = -1, string caller = "");
    }
}

namespace Torch.API.Session
{
    public enum TorchSessionState { Loading, Loaded, Unloading, Unloaded }

    public interface ITorchSession
    {
        TorchSessionState State { get; }
    }
}

namespace Torch.Commands
{
    public abstract class CommandModule
    {
        public CommandContext Context { get; internal set; }
    }

    public class CommandContext
    {
        internal Action<string> Output;
        public string RawArgs { get; internal set; }
        public IMyPlayer Player { get; internal set; }
        public void Respond(string message) { Output(message); }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CategoryAttribute : Attribute
    {
        public CategoryAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandAttribute : Attribute
    {
        /// <summary>
        /// This stub accepts the description and throws it away, while Torch's CommandAttribute
        /// keeps it as a Description property for command help.
        /// </summary>
        public CommandAttribute(string name, string description) { Name = name; }
        public string Name { get; }
    }
}

namespace Torch.Commands.Permissions
{
    /// <summary>Console commands run at the host's own level, so the stand-in takes the level and does not check it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PermissionAttribute : Attribute
    {
        public PermissionAttribute(MyPromoteLevel level) { }
    }
}

namespace VRage.Game.ModAPI
{
    public enum MyPromoteLevel { None, Scripter, Moderator, SpaceMaster, Admin, Owner }

    public interface IMyPlayer
    {
        string DisplayName { get; }
    }
}
