using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;
using static TaleWorlds.Core.BattleSideEnum;
using static TaleWorlds.MountAndBlade.Mission.MissionTeamAITypeEnum;

// The module's statics (Mission.Current, the log folder, the bolt table) are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BallistaOnBattleField.Tests
{
    /// <summary>
    /// Each test loads the module and plays a field battle on the game's stand-in, as the game
    /// joins them: the player's team at x 1000 (its agent, Infantry at y 30, Ranged at y 0),
    /// the enemy's ahead along x. Each mission is ended as the game ends it.
    /// </summary>
    public class BallistaTests : IDisposable
    {
        private const float Step = 0.05f;

        private static readonly string ModuleDir = BasePath.Name + "Modules/BallistaOnBattleField/";

        /// <summary>
        /// Computed once, from the date when the tests start. The file collects lines from every
        /// test, so any test that counts lines compares the count before and after.
        /// </summary>
        private static readonly string LogFile = ModuleDir + $"Log/MW_{DateTime.Now:yyyy-MM-dd}.log";

        private Mission mission;
        private Team player;
        private Team enemy;
        private Formation ranged;
        private Formation infantry;

        /// <summary>
        /// Queried afresh on each use, so it also sees ballistas the module created since the last
        /// check.
        /// </summary>
        private List<Ballista> Ballistas => mission.MissionObjects.OfType<Ballista>().ToList();

        /// <summary>
        /// Counts dead agents of the enemy team, including agents spawned singly, because
        /// SpawnAgent adds every agent to its team's list.
        /// </summary>
        private int Dead => enemy.Agents.Count(a => !a.IsActive());

        /// <summary>
        /// Writes config.xml with these values before loading, so the new module reads them. The
        /// file stays on disk for any later load.
        /// </summary>
        private static MBSubModuleBase Load(bool defenderOnly = false, bool attachPilot = true, bool autoSpawn = false, int power = 800)
        {
            new XElement("ConfigParam", new XElement("DefenderOnly", defenderOnly), new XElement("AttachPilot", attachPilot),
                new XElement("AutoSpawn", autoSpawn), new XElement("Power", power)).Save(ModuleDir + "config.xml");
            return MBSubModuleBase.Load("BallistaOnBattleField");
        }

        /// <summary>
        /// The mission and the module's behaviour exist before any agent spawns. With the defaults,
        /// the ranks of ten put Ranged at x 1000, 998.5 and 997, with y from 0 to 13.5, and the 40
        /// enemies run from x 1080 back to 1075.5. Passing playerTeamSpawned as false keeps the
        /// player's spawn call from the module.
        /// </summary>
        private void Open(MBSubModuleBase module, BattleSideEnum side = Attacker, Mission.MissionTeamAITypeEnum type = FieldBattle,
            int rangedCount = 30, int infantryCount = 30, float enemyDistance = 80f, int enemyCount = 40, bool playerTeamSpawned = true)
        {
            mission = new Mission(type, new Scene(0.05f));
            module.OnMissionBehaviourInitialize(mission);
            player = mission.AddTeam(side, true);
            mission.MainAgent = mission.SpawnAgent(player, null, new Vec2(990f, 0f));
            mission.MainAgent.Controller = Agent.ControllerType.Player;
            infantry = mission.SpawnFormation(player, FormationClass.Infantry, infantryCount, new Vec2(1000f, 30f));
            ranged = mission.SpawnFormation(player, FormationClass.Ranged, rangedCount, new Vec2(1000f, 0f));
            enemy = mission.AddTeam(side == Attacker ? Defender : Attacker, false);
            mission.SpawnFormation(enemy, FormationClass.Infantry, enemyCount, new Vec2(1000f + enemyDistance, 0f));
            if (playerTeamSpawned)
            {
                mission.OnFormationUnitsSpawned(player);
            }
            mission.OnFormationUnitsSpawned(enemy);
        }

        public void Dispose()
        {
            // Null only if the test never opened a mission.
            mission?.End();
        }

        private void Tick(int ticks, InputKey? pressed = null)
        {
            // Set once before the batch. Mission.Tick clears it, so the key counts as pressed in
            // the first tick only.
            Input.PressedKey = pressed;
            for (int i = 0; i < ticks; i++)
            {
                mission.Tick(Step);
            }
        }

        private void TickUntil(Func<bool> done)
        {
            // Gives up after 200 ticks, which is ten seconds of mission time, and then fails on
            // the assertion.
            for (int i = 0; i < 200 && !done(); i++)
            {
                mission.Tick(Step);
            }
            Assert.True(done());
        }

        [Fact]
        public void LoadingReadsTheConfigClampsPowerAndStartsTheLog()
        {
            File.Delete(LogFile);
            // Asks for 5000 so the test can see it clamped to 2000.
            MBSubModuleBase module = Load(power: 5000);
            // The module keeps its settings in a private field, which is read here by reflection.
            ConfigParam config = (ConfigParam)typeof(SubModule).GetField("config", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module);
            Assert.True(config.AttachPilot);
            Assert.Equal(2000, config.Power);
            // The log was deleted first, so this line must come from this load.
            Assert.Contains("ON Ballista on battle field start", File.ReadAllText(LogFile));
        }

        [Fact]
        public void EveryMissionGetsABallistaLogicBuiltFromTheConfig()
        {
            Open(Load(autoSpawn: true));
            Assert.Equal("BallistaLogic", Assert.Single(mission.MissionBehaviours).GetType().Name);
            // With AutoSpawn set, the battery arrives without pressing E, within the first tick.
            Tick(1);
            Assert.Equal(2, Ballistas.Count);
        }

        [Theory]
        [InlineData(FieldBattle, false, Attacker, true, 2)]
        [InlineData(FieldBattle, true, Defender, true, 2)]
        [InlineData(FieldBattle, true, Attacker, true, 0)]
        [InlineData(Siege, false, Attacker, true, 0)]
        [InlineData(FieldBattle, false, Attacker, false, 0)]
        public void DeploymentIsArmedOnlyForThePlayersTeamInAFieldBattle(Mission.MissionTeamAITypeEnum type, bool defenderOnly, BattleSideEnum side, bool playerTeamSpawned, int placed)
        {
            // Rows: a defender-only config arms only a player on the defending side; a siege gets
            // nothing; and a player team whose spawn the module never heard of gets nothing.
            Open(Load(defenderOnly: defenderOnly), side, type, playerTeamSpawned: playerTeamSpawned);
            Tick(1, InputKey.E);
            Assert.Equal(placed, Ballistas.Count);
        }

        [Fact]
        public void EPlacesTheBatteryOnceInALineOnTheGroundAheadOfTheRangedFormation()
        {
            Open(Load(attachPilot: false));
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // E is ignored while the order menu is open.
            mission.IsOrderMenuOpen = true;
            Tick(1, InputKey.E);
            Assert.Empty(Ballistas);
            mission.IsOrderMenuOpen = false;
            Tick(1, InputKey.E);
            Tick(1, InputKey.E);
            // Two presses after the menu closes print one line, so the battery is placed only
            // once.
            Assert.Equal("Ballistas added : 2", output.ToString().Trim());
            Vec2 first = ranged.GetUnitWithIndex(0).Position.AsVec2;
            // The first machine is expected 3 units from the first ranged unit, toward the
            // enemies' average position. With the defaults that runs from (1000, 0) toward
            // (1077.75, 6.75), which gives about (1002.99, 0.26).
            Vec2 start = first + (mission.GetAveragePositionOfEnemies(player) - first).Normalized() * 3f;
            Vec3 origin = Ballistas[0].Frame.origin;
            Assert.Equal(start.X, origin.x, 0.01);
            Assert.Equal(start.Y, origin.y, 0.01);
            Assert.Equal(3f, origin.Distance(Ballistas[1].Frame.origin), 0.01);
            Assert.All(Ballistas, b => Assert.Equal(mission.Scene.GetGroundHeightAtPosition(b.Frame.origin), b.Frame.origin.z, 0.01));
            Vec3 firstEnemy = enemy.Agents[0].Position;
            // Each machine's forward axis points at the first enemy in three dimensions, including
            // the rise of the ground, to three decimal places.
            Assert.All(Ballistas, b => Assert.Equal(1f, Vec3.DotProduct(b.Frame.rotation.f, (firstEnemy - b.Frame.origin).NormalizedCopy()), 3));
        }

        [Theory]
        [InlineData(179, 0, 4, FormationClass.Ranged)]
        [InlineData(449, 0, 8, FormationClass.Ranged)]
        [InlineData(1, 60, 2, FormationClass.Infantry)]
        public void TheBatteryGrowsWithTheArmyAndItsCrewIsRangedElseFoot(int rangedCount, int infantryCount, int placed, FormationClass crew)
        {
            // Rows: 179 ranged give 4 machines and 449 give 8. A single ranged unit beside 60 foot
            // gives 2, placed from the infantry's first unit, which shows which formation crews
            // them.
            Open(Load(attachPilot: false), rangedCount: rangedCount, infantryCount: infantryCount);
            Tick(1, InputKey.E);
            Assert.Equal(placed, Ballistas.Count);
            Formation formation = crew == FormationClass.Ranged ? ranged : infantry;
            Assert.Equal(3f, formation.GetUnitWithIndex(0).Position.AsVec2.Distance(Ballistas[0].Frame.origin.AsVec2), 0.01);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheCrewFormationTakesTheMachinesAndLosesItsOwnControl(bool attachPilot)
        {
            Open(Load(attachPilot: attachPilot));
            // The press is handled in the behaviours' tick, which runs after Mission.Tick seats
            // agents. Seating therefore shows in a later tick, and three ticks leave room for it.
            Tick(3, InputKey.E);
            List<Agent> pilots = Ballistas.Select(b => b.PilotAgent).Where(p => p != null).ToList();
            Assert.Equal(attachPilot ? 2 : 0, pilots.Count);
            Assert.All(pilots, p =>
            {
                Assert.Same(ranged, p.Formation);
                // Seated crew lose their own control.
                Assert.Equal(Agent.ControllerType.None, p.Controller);
            });
        }

        [Theory]
        [InlineData(80f, false, true)]
        [InlineData(80f, true, false)]
        [InlineData(200f, false, false)]
        public void CrewsFireBurningBoltsAtEnemiesWithin150UnlessHoldingFire(float enemyDistance, bool holdFire, bool fires)
        {
            // Power 400 is expected back as the bolt's speed.
            Open(Load(power: 400), enemyDistance: enemyDistance);
            if (holdFire)
            {
                ranged.FiringOrder = new FiringOrder(OrderType.HoldFire);
            }
            Tick(1, InputKey.E);
            Mission.Missile bolt = null;
            // A missile stays in Missiles only until the next tick lands it, so the list is
            // checked after every tick, for up to five seconds.
            for (int i = 0; i < 100 && bolt == null; i++)
            {
                mission.Tick(Step);
                bolt = mission.Missiles.FirstOrDefault();
            }
            Assert.Equal(fires, bolt != null);
            if (fires)
            {
                Assert.Equal("ballista_projectile_burning", bolt.Weapon.Item.StringId);
                Assert.Equal(400f, bolt.Speed);
                // The next tick lands the bolt.
                Tick(1);
                Assert.NotEqual(0, Dead);
            }
        }

        [Fact]
        public void OneBoltKillsAtMostFiveOfATightGroup()
        {
            // The ten enemies form a single rank at x 1080, 1.5 apart along y.
            Open(Load(), rangedCount: 10, infantryCount: 0, enemyCount: 10);
            Tick(1, InputKey.E);
            TickUntil(() => Dead > 0);
            // Half a second more still leaves exactly five dead.
            Tick(10);
            Assert.Equal(5, Dead);
        }

        [Fact]
        public void ABoltThatHitsTheGroundEndsSoThePilotFiresAgain()
        {
            Open(Load(), rangedCount: 10, infantryCount: 0, enemyCount: 0);
            // The agent named near stands on the line straight ahead; the one named far stands 40
            // along y, off that line.
            Agent near = mission.SpawnAgent(enemy, null, new Vec2(1060f, 0f));
            Agent far = mission.SpawnAgent(enemy, null, new Vec2(1070f, 40f));
            Tick(1, InputKey.E);
            TickUntil(() => mission.Missiles.Count > 0);
            // Struck down by another hand while the bolt flies, so the bolt lands on the ground.
            near.RegisterBlow(new Blow(far.Index) { InflictedDamage = 100 });
            // far falls only if the pilot shoots again after its bolt has landed on no one.
            TickUntil(() => !far.IsActive());
        }

        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 0)]
        public void EndingTheMissionLogsAStopLinePerCrewedBallista(bool attachPilot, int stops)
        {
            Open(Load(attachPilot: attachPilot));
            Tick(3, InputKey.E);
            // Counts only new stop lines, because the daily log also holds lines from earlier
            // tests.
            Func<int> stopLines = () => File.ReadLines(LogFile).Count(l => l.Contains("ON OnRemoveBehaviour] : stop"));
            int before = stopLines();
            mission.End();
            Assert.Equal(stops, stopLines() - before);
        }

        [Fact]
        public void TheNextMissionsCrewsFireAfterOneEndedWithABoltInFlight()
        {
            // One module instance serves both missions.
            MBSubModuleBase module = Load();
            Open(module);
            Tick(1, InputKey.E);
            TickUntil(() => mission.Missiles.Count > 0);
            mission.End();
            // The new Mission becomes Mission.Current, and the first mission's ballistas are not
            // in its object list.
            Open(module);
            Tick(1, InputKey.E);
            Tick(60);
            // A ballista counts as having fired once Shoot has lowered its startingAmmoCount below
            // 40.
            Assert.Equal(2, Ballistas.Count(b => b.startingAmmoCount < 40));
        }
    }
}
