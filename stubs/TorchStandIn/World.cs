// Stand-in world file of the Torch stand-in: a plain XML description of players, grids and entity counts
// that the console server turns into the game's MySession and MyEntities.
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using VRage.Game.Entity;
using VRageMath;

namespace Torch.Server
{
    [XmlRoot("World")]
    public sealed class WorldFile
    {
        public int FloatingObjects { get; set; }
        public int Characters { get; set; }
        public int Voxels { get; set; }
        [XmlArrayItem("Player")] public List<WorldPlayer> Players { get; set; } = new List<WorldPlayer>();
        [XmlArrayItem("Grid")] public List<WorldGrid> Grids { get; set; } = new List<WorldGrid>();

        public static WorldFile Read(string path)
        {
            using (var stream = File.OpenRead(path)) return (WorldFile)new XmlSerializer(typeof(WorldFile)).Deserialize(stream);
        }

        /// <summary>Replaces MySession.Static and MyEntities with this world's content.</summary>
        public void Apply()
        {
            var session = new MySession();
            foreach (var player in Players)
                session.Players.Identities[player.IdentityId] = new MyIdentity { DisplayName = player.Name, SteamId = player.SteamId, Online = player.Online, Faction = string.IsNullOrEmpty(player.Faction) ? null : new MyFaction { Tag = player.Faction } };
            var entities = new List<MyEntity>();
            for (int i = 0; i < FloatingObjects; i++) entities.Add(new MyFloatingObject());
            for (int i = 0; i < Characters; i++) entities.Add(new MyCharacter());
            for (int i = 0; i < Voxels; i++) entities.Add(new MyVoxelMap());
            foreach (var item in Grids)
            {
                var grid = new MyCubeGrid { EntityId = item.EntityId, DisplayName = item.Name, BlocksCount = item.Blocks, BlocksPCU = item.Pcu, IsStatic = item.Static, Group = item.Group,
                    Physics = new MyGridPhysics { LinearVelocity = new Vector3(item.LinearSpeed, 0, 0), AngularVelocity = new Vector3(0, item.AngularSpeed, 0), Mass = item.Mass } };
                grid.PositionComp.Position = new Vector3D(item.X, item.Y, item.Z);
                if (item.Owner != 0) grid.BigOwners.Add(item.Owner);
                foreach (var block in item.FunctionalBlocks)
                    for (int i = 0; i < block.Count; i++)
                    {
                        // A Type with no matching My-prefixed class in this assembly still creates
                        // a block, as a plain MyFunctionalBlock, and its TypeId keeps the given
                        // name. For example, Type='Foo' gives TypeId MyObjectBuilder_Foo.
                        var type = typeof(MyCubeBlock).Assembly.GetType("Sandbox.Game.Entities.My" + block.Type) ?? typeof(MyFunctionalBlock);
                        var instance = (MyCubeBlock)System.Activator.CreateInstance(type);
                        instance.BlockDefinition = new MyCubeBlockDefinition { Id = new MyDefinitionId { TypeId = "MyObjectBuilder_" + block.Type } };
                        instance.IsWorking = block.Working;
                        if (instance is MyFunctionalBlock functional) functional.Enabled = block.Enabled;
                        grid.FatBlocks.Add(instance);
                    }
                entities.Add(grid);
            }
            // Replaces the whole entity list and session, so nothing from a previously applied
            // world remains.
            MyEntities.All = entities;
            MySession.Static = session;
        }
    }

    public sealed class WorldPlayer
    {
        [XmlAttribute] public long IdentityId { get; set; }
        [XmlAttribute] public ulong SteamId { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Faction { get; set; }
        [XmlAttribute] public bool Online { get; set; }
    }

    public sealed class WorldGrid
    {
        [XmlAttribute] public long EntityId { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public long Owner { get; set; }
        [XmlAttribute] public bool Static { get; set; }
        [XmlAttribute] public float LinearSpeed { get; set; }
        [XmlAttribute] public float AngularSpeed { get; set; }
        [XmlAttribute] public float Mass { get; set; }
        [XmlAttribute] public double X { get; set; }
        [XmlAttribute] public double Y { get; set; }
        [XmlAttribute] public double Z { get; set; }
        [XmlAttribute] public int Pcu { get; set; }
        [XmlAttribute] public int Blocks { get; set; }
        /// <summary>Grids that share a group name are one mechanically connected (physical) group.</summary>
        [XmlAttribute] public string Group { get; set; }
        [XmlElement("Block")] public List<WorldBlock> FunctionalBlocks { get; set; } = new List<WorldBlock>();
    }

    public sealed class WorldBlock
    {
        [XmlAttribute] public string Type { get; set; }
        [XmlAttribute] public int Count { get; set; } = 1;
        [XmlAttribute] public bool Working { get; set; } = true;
        [XmlAttribute] public bool Enabled { get; set; } = true;
    }
}
