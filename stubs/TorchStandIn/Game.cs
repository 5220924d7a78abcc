// Stand-in of the Space Engineers game types that the plugin reads (directly or by reflection); not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using VRage.Game.Entity;
using VRageMath;

namespace VRageMath
{
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct Vector3D
    {
        public double X, Y, Z;
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
    }
}

namespace VRage.Game.Entity
{
    public class MyEntity
    {
        private static long nextId = 1000;
        public long EntityId { get; set; } = System.Threading.Interlocked.Increment(ref nextId);
        public string DisplayName { get; set; }
        public bool Closed { get; set; }
        public bool MarkedForClose { get; set; }
        public MyPositionComponent PositionComp { get; } = new MyPositionComponent();
    }

    public class MyPositionComponent
    {
        internal Vector3D Position;
        public Vector3D GetPosition() => Position;
    }
}

namespace Sandbox.Game.Entities
{
    public static class MyEntities
    {
        internal static List<MyEntity> All = new List<MyEntity>();
        public static HashSet<MyEntity> GetEntities() => new HashSet<MyEntity>(All);
    }

    public class MyFloatingObject : MyEntity { }
    public class MyCharacter : MyEntity { }
    public class MyVoxelMap : MyEntity { }

    public class MyGridPhysics
    {
        public Vector3 LinearVelocity { get; set; }
        public Vector3 AngularVelocity { get; set; }
        public float Mass { get; set; }
    }

    public class MyCubeGrid : MyEntity
    {
        internal readonly List<MyCubeBlock> FatBlocks = new List<MyCubeBlock>();
        internal string Group;
        public int BlocksCount { get; set; }
        public int BlocksPCU { get; set; }
        public bool IsStatic { get; set; }
        public List<long> BigOwners { get; } = new List<long>();
        public MyGridPhysics Physics { get; set; }
        public List<MyCubeBlock> GetFatBlocks() => FatBlocks;
    }

    public sealed class MyCubeGridGroups
    {
        public static MyCubeGridGroups Static { get; } = new MyCubeGridGroups();
        public PhysicalGroups Physical { get; } = new PhysicalGroups();

        public sealed class PhysicalGroups
        {
            /// <summary>
            /// This stub forms groups only from a shared Group name, and a grid without one is a
            /// group of itself. In the game, physical groups follow the mechanical connections
            /// between grids.
            /// </summary>
            public Group GetGroup(MyCubeGrid grid) => new Group
            {
                Nodes = grid.Group == null ? new List<MyCubeGrid> { grid } : MyEntities.All.OfType<MyCubeGrid>().Where(item => item.Group == grid.Group).ToList()
            };
        }

        public sealed class Group
        {
            public List<MyCubeGrid> Nodes { get; set; }
        }
    }

    public struct MyDefinitionId
    {
        public string TypeId { get; set; }
    }

    public class MyCubeBlockDefinition
    {
        public MyDefinitionId Id { get; set; }
    }

    public class MyCubeBlock
    {
        public MyCubeBlockDefinition BlockDefinition { get; set; }
        public bool IsWorking { get; set; }
    }

    public class MyFunctionalBlock : MyCubeBlock
    {
        public bool Enabled { get; set; }
    }

    public class MyShipDrill : MyFunctionalBlock { }
    public class MyShipWelder : MyFunctionalBlock { }
    public class MyShipGrinder : MyFunctionalBlock { }
    public class MyAssembler : MyFunctionalBlock { }
    public class MyRefinery : MyFunctionalBlock { }
    public class MyMotorStator : MyFunctionalBlock { }
    public class MyPistonBase : MyFunctionalBlock { }
    public class MyMotorSuspension : MyFunctionalBlock { }
    public class MyWheel : MyCubeBlock { }
    public class MyShipConnector : MyFunctionalBlock { }
    public class MyLandingGear : MyFunctionalBlock { }
    public class MyProgrammableBlock : MyFunctionalBlock { }
    public class MyTimerBlock : MyFunctionalBlock { }
    public class MySensorBlock : MyFunctionalBlock { }
    public class MyEventControllerBlock : MyFunctionalBlock { }
    public class MyFlightMovementBlock : MyFunctionalBlock { }
    public class MyBasicMissionBlock : MyFunctionalBlock { }
    public class MyOffensiveCombatBlock : MyFunctionalBlock { }
    public class MyDefensiveCombatBlock : MyFunctionalBlock { }
}

namespace Sandbox.Game.World
{
    public sealed class MySession
    {
        public static MySession Static { get; internal set; }
        public MyPlayerCollection Players { get; } = new MyPlayerCollection();
        public MyFactionCollection Factions { get; }
        public MySession() { Factions = new MyFactionCollection { Players = Players }; }
    }

    public sealed class MyIdentity
    {
        public string DisplayName { get; set; }
        public ulong SteamId;
        public bool Online;
        public MyFaction Faction;
    }

    public sealed class MyFaction
    {
        public string Tag { get; set; }
    }

    public sealed class MyPlayerCollection
    {
        internal readonly Dictionary<long, MyIdentity> Identities = new Dictionary<long, MyIdentity>();
        public MyIdentity TryGetIdentity(long identityId) => Identities.TryGetValue(identityId, out var identity) ? identity : null;
        public ulong TryGetSteamId(long identityId) => TryGetIdentity(identityId)?.SteamId ?? 0;
        public int GetOnlinePlayerCount() => Identities.Values.Count(item => item.Online);
    }

    public sealed class MyFactionCollection
    {
        internal MyPlayerCollection Players;
        public MyFaction TryGetPlayerFaction(long identityId) => Players.TryGetIdentity(identityId)?.Faction;
    }
}
