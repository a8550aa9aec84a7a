// Stand-in for the game's TaleWorlds.MountAndBlade, which can't be had here: only what the module
// calls, and what the mission's own side needs to run it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public enum OrderType { FireAtWill, HoldFire }

    public abstract class MBSubModuleBase
    {
        protected virtual void OnSubModuleLoad()
        {
        }

        public virtual void OnMissionBehaviourInitialize(Mission mission)
        {
        }

        /// <summary>
        /// Loads a module as the game does: reads Modules/id/SubModule.xml, creates the class it
        /// names and calls its OnSubModuleLoad.
        /// </summary>
        public static MBSubModuleBase Load(string moduleId)
        {
            XElement subModule = XDocument.Load(BasePath.Name + "Modules/" + moduleId + "/SubModule.xml").Descendants("SubModule").First();
            string assembly = subModule.Element("DLLName").Attribute("value").Value.Replace(".dll", "");
            Type type = Type.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value + ", " + assembly, true);
            MBSubModuleBase module = (MBSubModuleBase)Activator.CreateInstance(type);
            module.OnSubModuleLoad();
            return module;
        }
    }

    public abstract class MissionBehaviour
    {
        public virtual void OnMissionTick(float dt)
        {
        }

        public virtual void OnRemoveBehaviour()
        {
        }

        public virtual void OnFormationUnitsSpawned(Team team)
        {
        }

        public virtual void OnObjectUsed(Agent userAgent, UsableMissionObject usedObject)
        {
        }

        public virtual void OnMissileCollisionReaction(Mission.MissileCollisionReaction collisionReaction, Agent attackerAgent, Agent attachedAgent, sbyte attachedBoneIndex)
        {
        }

        public virtual void OnRegisterBlow(Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData)
        {
        }
    }

    public abstract class MissionLogic : MissionBehaviour
    {
    }

    public static class GameNetwork
    {
        /// <summary>
        /// Battles here are single-player.
        /// </summary>
        public static bool IsClientOrReplay => false;
    }

    public static class MBCommon
    {
        public enum TimeType { Mission }

        public static float GetTime(TimeType timeType) => Mission.Current.CurrentTime;
    }

    public class Team
    {
        public Team(BattleSideEnum side, bool isPlayerTeam)
        {
            Side = side;
            IsPlayerTeam = isPlayerTeam;
        }

        public BattleSideEnum Side { get; }

        public bool IsPlayerTeam { get; }

        public Banner Banner { get; } = new Banner();

        public List<Formation> Formations { get; } = new List<Formation>();

        public List<Agent> Agents { get; } = new List<Agent>();

        public List<Agent> ActiveAgents => Agents.Where(a => a.IsActive()).ToList();
    }

    public struct FiringOrder
    {
        public FiringOrder(OrderType orderType)
        {
            OrderType = orderType;
        }

        public OrderType OrderType { get; }
    }

    public class Formation
    {
        public Formation(FormationClass formationIndex)
        {
            FormationIndex = formationIndex;
        }

        public FormationClass FormationIndex { get; }

        public FiringOrder FiringOrder { get; set; }

        public List<Agent> Units { get; } = new List<Agent>();

        /// <summary>
        /// Machines the formation was sent to; Mission.Tick seats one of its units on each.
        /// </summary>
        public List<UsableMachine> Machines { get; } = new List<UsableMachine>();

        public int CountOfUnits => Units.Count(a => a.IsActive());

        public bool HasAnyMountedUnit => FormationIndex == FormationClass.Cavalry || FormationIndex == FormationClass.HorseArcher;

        public Agent GetUnitWithIndex(int unitIndex) => Units.Where(a => a.IsActive()).ElementAt(unitIndex);

        /// <summary>
        /// Only records the machine and ignores isPlayerOrder. The game's version sends units
        /// walking to the machine, while here Mission.Tick seats the nearest unit at once.
        /// </summary>
        public void StartUsingMachine(UsableMachine usable, bool isPlayerOrder)
        {
            Machines.Add(usable);
        }
    }

    public class Monster
    {
        public sbyte HeadLookDirectionBoneIndex { get; } = 0;
    }

    public class Agent
    {
        public enum ControllerType { None, AI, Player }

        public enum MovementControlFlag { None, Action }

        public Agent(Team team, Formation formation, Vec3 position)
        {
            // As in the game, indices count from 0 again in each mission.
            Index = Mission.Current.Agents.Count;
            Team = team;
            Formation = formation;
            Position = position;
        }

        public static Agent Main => Mission.Current.MainAgent;

        public int Index { get; }

        public Team Team { get; }

        public Formation Formation { get; }

        public Vec3 Position { get; set; }

        public float Health { get; private set; } = 100f;

        public ControllerType Controller { get; set; } = ControllerType.AI;

        public bool IsPlayerControlled => Controller == ControllerType.Player;

        public MovementControlFlag MovementFlags { get; set; }

        /// <summary>
        /// No mounts are spawned here, so every agent is a human.
        /// </summary>
        public bool IsHuman => true;

        public Monster Monster { get; } = new Monster();

        public MatrixFrame Frame => new MatrixFrame { origin = Position, rotation = Mat3.Identity };

        public CapsuleData CollisionCapsule => new CapsuleData(0.4f, Position, Position + new Vec3(0f, 0f, 1.8f));

        public bool IsActive() => Health > 0f;

        /// <summary>
        /// A fixed 1.7 wherever the agent stands, unlike the game's version, which gives the eye's
        /// height in the scene and so rises with the ground.
        /// </summary>
        public float GetEyeGlobalHeight() => 1.7f;

        /// <summary>
        /// Agents here stand still, so there is no target to clear.
        /// </summary>
        public void ClearTargetFrame()
        {
        }

        public void RegisterBlow(Blow blow)
        {
            Health -= blow.InflictedDamage;
        }
    }

    public struct BlowWeaponRecord
    {
        /// <summary>
        /// Records the weapon for the game's battle log, which isn't kept here.
        /// </summary>
        public void FillWith(ItemObject item, int slotIndex, int missileIndex)
        {
        }
    }

    public struct Blow
    {
        public int OwnerId;
        public DamageTypes DamageType;
        public sbyte BoneIndex;
        public Vec3 Position;
        public Vec3 SwingDirection;
        public Vec3 Direction;
        public float BaseMagnitude;
        public int InflictedDamage;
        public bool DamageCalculated;
        public BlowWeaponRecord WeaponRecord;

        public Blow(int ownerId) : this()
        {
            OwnerId = ownerId;
        }
    }

    public struct AttackCollisionData
    {
    }

    public class MissionObject
    {
    }

    public class UsableMissionObject : MissionObject
    {
        public bool CreatedAtRuntime { get; set; }
    }

    public class StandingPoint : UsableMissionObject
    {
    }

    public class UsableMachine : MissionObject
    {
        public UsableMachine(MatrixFrame frame)
        {
            Frame = frame;
        }

        public MatrixFrame Frame { get; }

        public StandingPoint StandingPoint { get; } = new StandingPoint { CreatedAtRuntime = true };

        public Agent PilotAgent { get; set; }

        public int UserCount => PilotAgent == null ? 0 : 1;
    }

    public class RangedSiegeWeapon : UsableMachine
    {
        public enum WeaponState { Idle, Reloading }

        public enum FiringFocus { Troops }

        public int startingAmmoCount;

        public RangedSiegeWeapon(MatrixFrame frame) : base(frame)
        {
        }

        public event Action OnReloadDone;

        public WeaponState State { get; private set; }

        public FiringFocus Focus { get; set; }

        public string MissileItemID { get; set; }

        public bool ForcedUse { get; set; }

        public UsableMachine usableMachine => this;

        public void GetOrder(BattleSideEnum side)
        {
        }

        /// <summary>
        /// The machine turns at once, so it is always on target.
        /// </summary>
        public bool AimAtTarget(Vec3 target) => true;

        /// <summary>
        /// False when an agent of the pilot's side stands in the line of fire to the box's centre.
        /// </summary>
        public bool CanShootAtBox(Vec3 boxMin, Vec3 boxMax)
        {
            Vec3 line = (boxMin + boxMax) * 0.5f - Frame.origin;
            Agent inTheWay = Mission.Current.FirstAgentOnLine(Frame.origin, line, line.AsVec2.Length, PilotAgent);
            return inTheWay == null || inTheWay.Team.Side != PilotAgent.Team.Side;
        }

        /// <summary>
        /// Only uses up one round and starts reloading, unlike the game's Shoot, which also
        /// launches the projectile. Here a bolt flies only when AddCustomMissile is called.
        /// </summary>
        public void Shoot()
        {
            startingAmmoCount--;
            State = WeaponState.Reloading;
        }

        public void ManualReload()
        {
            State = WeaponState.Idle;
            OnReloadDone?.Invoke();
        }
    }

    public class Ballista : RangedSiegeWeapon
    {
        public Ballista(MatrixFrame frame) : base(frame)
        {
        }
    }

    public class RangedSiegeWeaponAi
    {
        public RangedSiegeWeaponAi(RangedSiegeWeapon rangedSiegeWeapon)
        {
            UsableMachine = rangedSiegeWeapon;
        }

        public UsableMachine UsableMachine { get; }
    }
}
