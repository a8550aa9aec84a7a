// Stand-in for the game's mission (TaleWorlds.MountAndBlade), which can't be had here: the
// module's calls, and the game's own side in its plainest form: teams, agents, ticks and missiles.
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    public class Mission
    {
        /// <summary>
        /// How far from its line of flight a missile hits an agent.
        /// </summary>
        private const float HitRadius = 0.5f;

        public enum MissionTeamAITypeEnum { NoTeamAI, FieldBattle, Siege }

        public enum MissileCollisionReaction { Stick }

        public class Missile
        {
            public Agent ShooterAgent;
            public MissionWeapon Weapon;
            public Vec3 Position;
            public Vec3 Direction;
            public float Speed;
        }

        public Mission(MissionTeamAITypeEnum missionTeamAIType, Scene scene)
        {
            MissionTeamAIType = missionTeamAIType;
            Scene = scene;
            Current = this;
        }

        public static Mission Current { get; private set; }

        public MissionTeamAITypeEnum MissionTeamAIType { get; }

        public Scene Scene { get; }

        public float CurrentTime { get; private set; }

        public bool IsOrderMenuOpen { get; set; }

        public Agent MainAgent { get; set; }

        public List<MissionBehaviour> MissionBehaviours { get; } = new List<MissionBehaviour>();

        public List<Team> Teams { get; } = new List<Team>();

        public List<Agent> Agents { get; } = new List<Agent>();

        public List<MissionObject> MissionObjects { get; } = new List<MissionObject>();

        /// <summary>
        /// Missiles in flight; each lands on the next tick.
        /// </summary>
        public List<Missile> Missiles { get; } = new List<Missile>();

        public Team PlayerTeam => Teams.FirstOrDefault(t => t.IsPlayerTeam);

        public Team PlayerEnemyTeam => Teams.FirstOrDefault(t => t.Side != PlayerTeam.Side);

        public void AddMissionBehaviour(MissionBehaviour behaviour)
        {
            MissionBehaviours.Add(behaviour);
        }

        public Team AddTeam(BattleSideEnum side, bool isPlayerTeam)
        {
            Team team = new Team(side, isPlayerTeam);
            Teams.Add(team);
            return team;
        }

        /// <summary>
        /// Spawns an agent standing on the ground; formation may be null.
        /// </summary>
        public Agent SpawnAgent(Team team, Formation formation, Vec2 at)
        {
            Vec3 position = new Vec3(at.X, at.Y);
            position.z = Scene.GetGroundHeightAtPosition(position);
            Agent agent = new Agent(team, formation, position);
            Agents.Add(agent);
            team.Agents.Add(agent);
            formation?.Units.Add(agent);
            return agent;
        }

        /// <summary>
        /// Spawns a formation in ranks of ten along y, 1.5 units apart, the ranks stepping back
        /// along x from the first unit.
        /// </summary>
        public Formation SpawnFormation(Team team, FormationClass formationClass, int count, Vec2 first)
        {
            Formation formation = new Formation(formationClass);
            team.Formations.Add(formation);
            for (int i = 0; i < count; i++)
            {
                SpawnAgent(team, formation, first + new Vec2(-1.5f * (i / 10), 1.5f * (i % 10)));
            }
            return formation;
        }

        public void OnFormationUnitsSpawned(Team team)
        {
            MissionBehaviours.ForEach(b => b.OnFormationUnitsSpawned(team));
        }

        public IEnumerable<Agent> GetNearbyEnemyAgents(Vec2 center, float radius, Team team)
        {
            return GetNearbyAgents(center, radius).Where(a => a.Team.Side != team.Side);
        }

        public IEnumerable<Agent> GetNearbyAllyAgents(Vec2 center, float radius, Team team)
        {
            return GetNearbyAgents(center, radius).Where(a => a.Team.Side == team.Side);
        }

        private IEnumerable<Agent> GetNearbyAgents(Vec2 center, float radius)
        {
            return Agents.Where(a => a.IsActive() && a.Position.AsVec2.Distance(center) <= radius);
        }

        public Vec2 GetAveragePositionOfEnemies(Team team)
        {
            List<Agent> enemies = Agents.Where(a => a.IsActive() && a.Team.Side != team.Side).ToList();
            return new Vec2(enemies.Average(a => a.Position.x), enemies.Average(a => a.Position.y));
        }

        /// <summary>
        /// Only the ballista's prefab is known here; any other name gives null.
        /// </summary>
        public MissionObject CreateMissionObjectFromPrefab(string prefab, MatrixFrame frame)
        {
            if (prefab != "ballista_a")
            {
                return null;
            }
            Ballista ballista = new Ballista(frame);
            MissionObjects.Add(ballista);
            return ballista;
        }

        public void AddCustomMissile(Agent shooterAgent, MissionWeapon missileWeapon, Vec3 position, Vec3 direction, Mat3 orientation, float baseSpeed, float speed, bool addRigidBody, MissionObject missionObjectToIgnore, int forcedMissileIndex)
        {
            Missiles.Add(new Missile { ShooterAgent = shooterAgent, Weapon = missileWeapon, Position = position, Direction = direction, Speed = speed });
        }

        /// <summary>
        /// The first active agent, other than ignored, within HitRadius of the line from start
        /// along direction and closer than length; seen from above.
        /// </summary>
        internal Agent FirstAgentOnLine(Vec3 start, Vec3 direction, float length, Agent ignored)
        {
            Vec2 dir = direction.AsVec2.Normalized();
            Agent first = null;
            foreach (Agent agent in Agents.Where(a => a.IsActive() && a != ignored))
            {
                Vec2 offset = agent.Position.AsVec2 - start.AsVec2;
                float along = offset.X * dir.X + offset.Y * dir.Y;
                if (along > 0f && along < length && (offset - dir * along).Length <= HitRadius)
                {
                    length = along;
                    first = agent;
                }
            }
            return first;
        }

        /// <summary>
        /// Advances the clock; lands the missiles of earlier ticks on the first agent in their way
        /// (null: the ground); seats agents that their formation sent to a machine; then ticks
        /// every behaviour.
        /// </summary>
        public void Tick(float dt)
        {
            CurrentTime += dt;
            List<Missile> landing = new List<Missile>(Missiles);
            Missiles.Clear();
            foreach (Missile missile in landing)
            {
                Agent hit = FirstAgentOnLine(missile.Position, missile.Direction, float.MaxValue, missile.ShooterAgent);
                MissionBehaviours.ForEach(b => b.OnMissileCollisionReaction(MissileCollisionReaction.Stick, missile.ShooterAgent, hit, -1));
            }
            foreach (Formation formation in Teams.SelectMany(t => t.Formations))
            {
                foreach (UsableMachine machine in formation.Machines.Where(m => m.PilotAgent == null))
                {
                    Agent user = formation.Units.Where(a => a.IsActive() && a != MainAgent && !MissionObjects.OfType<UsableMachine>().Any(m => m.PilotAgent == a))
                        .OrderBy(a => a.Position.Distance(machine.Frame.origin)).FirstOrDefault();
                    if (user != null)
                    {
                        user.Position = machine.Frame.origin;
                        machine.PilotAgent = user;
                        MissionBehaviours.ForEach(b => b.OnObjectUsed(user, machine.StandingPoint));
                    }
                }
            }
            MissionBehaviours.ForEach(b => b.OnMissionTick(dt));
            Input.PressedKey = null;
        }

        public void End()
        {
            MissionBehaviours.ForEach(b => b.OnRemoveBehaviour());
        }
    }
}
