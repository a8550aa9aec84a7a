// Plays the game's part on the stand-in in stubs/: loads the module as the game does, opens a field
// battle on a gently rising field, ticks it for ten seconds and ends it.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

// Seconds per tick: 200 ticks of 0.05 make the ten seconds, and tick 20 is the first whole second.
const float Step = 0.05f;
string moduleDir = BasePath.Name + "Modules/BallistaOnBattleField/";
MBSubModuleBase module = MBSubModuleBase.Load("BallistaOnBattleField");

// The constructor makes this Mission.Current, which each Agent constructor reads for its index, so
// it must come before any spawn. The ground rises 0.05 per unit of x.
Mission mission = new Mission(Mission.MissionTeamAITypeEnum.FieldBattle, new Scene(0.05f));
// Attached before the teams spawn, so the OnFormationUnitsSpawned calls below reach the module's
// behaviours.
module.OnMissionBehaviourInitialize(mission);
Team player = mission.AddTeam(BattleSideEnum.Attacker, true);
mission.MainAgent = mission.SpawnAgent(player, null, new Vec2(-10f, 5f));
mission.MainAgent.Controller = Agent.ControllerType.Player;
mission.SpawnFormation(player, FormationClass.Ranged, 30, new Vec2(0f, 0f));
mission.SpawnFormation(player, FormationClass.Infantry, 30, new Vec2(0f, 20f));
Team enemy = mission.AddTeam(BattleSideEnum.Defender, false);
mission.SpawnFormation(enemy, FormationClass.Infantry, 40, new Vec2(80f, 0f));
mission.OnFormationUnitsSpawned(player);
mission.OnFormationUnitsSpawned(enemy);

// A missing AutoSpawn element gives null and so false, and the player then presses E.
bool autoSpawn = (bool?)XDocument.Load(moduleDir + "config.xml").Root.Element("AutoSpawn") == true;
for (int tick = 1; tick <= 200; tick++)
{
    if (tick == 1 && !autoSpawn)
    {
        Console.WriteLine("The player presses E");
        // Mission.Tick clears the key at the end of the tick, so the press counts in tick 1 only.
        Input.PressedKey = InputKey.E;
    }
    mission.Tick(Step);
    if (tick % 20 == 0)
    {
        int crewed = mission.MissionObjects.OfType<Ballista>().Count(b => b.PilotAgent != null);
        Console.WriteLine($"{tick * Step:0}s: ballistas crewed {crewed}, enemy agents active {enemy.ActiveAgents.Count}");
    }
}
mission.End();

Console.WriteLine("Log:");
// The module's log is named by the current date; if the module wrote none today, ReadLines throws.
foreach (string line in File.ReadLines(moduleDir + $"Log/MW_{DateTime.Now:yyyy-MM-dd}.log"))
{
    Console.WriteLine(line);
}
