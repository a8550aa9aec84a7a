/*
 * Adds a line of ballistas to the player's side in field battles and makes their bolts chain from
 * soldier to soldier. When the player's team spawns in a qualifying battle, deployment is armed.
 * On the first tick with E pressed or AutoSpawn set, BallistaDeploy places up to eight machines
 * and orders one formation onto them. OnObjectUsed then hands each arriving crewman to a
 * MyBallistaAIcs, which OnMissionTick ticks. When that AI fires, ShotBallista records the bolt in
 * the static Shoot table and relaunches it at a target, and OnMissileCollisionReaction kills each
 * human it strikes and sends it on to the nearest teammate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BallistaOnBattleField
{
    
    internal class BallistaLogic : MissionLogic
    {
        /// <summary>
        /// State of one bouncing bolt, kept between collisions. It holds the launch arguments that
        /// each AddCustomMissile call reuses, plus Ricochet, the number of collisions left before
        /// tracking stops.
        /// </summary>
        public class BallistaStack
        {
            public Agent agt;

            public MissionWeapon ammo;

            public Vec3 pos;

            public Vec3 dir;

            public Mat3 ori;

            /// <summary>
            /// The item's own missile speed; speed below is the launch speed, capped by Power.
            /// </summary>
            public float bspeed;

            public float speed;

            public bool Rigd;

            public object obj;

            public int idx;

            public int Ricochet;
        }
        /// <summary>
        /// One ballista slot. Elements are changed in place through myWpn[i]; editing a copied
        /// struct would leave the array unchanged. EgnOk turns true once a pilot has arrived and
        /// Egn exists, and only then is Egn ticked or cleared.
        /// </summary>
        public struct Batterie
        {
            public Ballista Wpn;

            public MyBallistaAIcs Egn;

            public MissionObject obj;

            public Agent Pilot;

            public bool EgnOk;
        }
        /// <summary>
        /// Rises only after a successful AddBallista, and AddBallista is called only from the
        /// single deployment loop, so it never exceeds Batterie_Nb or MaxBallista.
        /// </summary>
        private int Batterie_count = 0;

        private const int MaxBallista = 8;

        /// <summary>
        /// Keyed by shooter agent index, so one pilot has at most one bouncing bolt tracked; a
        /// second shot before removal makes Add throw. Emptied when the mission ends, as agent
        /// indices start again in the next one.
        /// </summary>
        private static Dictionary<int, BallistaStack> Shoot = new Dictionary<int, BallistaStack>();

        /// <summary>
        /// One slot per possible ballista; Batterie_count is the number filled.
        /// </summary>
        private Batterie[] myWpn = new Batterie[MaxBallista];

        private IDictionary<int, Mission.Missile> missile = new Dictionary<int, Mission.Missile>();

        private ConfigParam config;

        private bool bDefenderOnly;

        private bool bAttachPilot = true;

        /// <summary>
        /// Set before the first deployment so BallistaDeploy runs once per mission.
        /// </summary>
        private bool bInitBallista;

        /// <summary>
        /// Set when the player's team spawns in an eligible battle; it gates deployment, ticking
        /// and crew takeover.
        /// </summary>
        private bool bBallistaDeploy;

        private bool bAutoSpawn;

        private int Batterie_Nb = 1;

        /// <summary>
        /// Cap on a bolt's launch speed, copied from config Power.
        /// </summary>
        private int iPower;

        /// <summary>
        /// Formation sent to the machines; only its members are taken over in OnObjectUsed.
        /// </summary>
        private Formation BallistaFormation;

        public BallistaLogic(ConfigParam cfp)
        {
            config = cfp;
            bDefenderOnly = config.DefenderOnly;
            bAttachPilot = config.AttachPilot;
            bAutoSpawn = config.AutoSpawn;
            iPower = config.Power;
        }

        /// <summary>
        /// Builds an orientation whose rows are side, forward and up, with forward pointing from
        /// eye to target, and each row's w set to minus its dot product with eye. When forward is
        /// vertical, its cross product with Up is zero, so x is nudged by 0.0001 to get a usable
        /// side axis. If the two points coincide, forward is first replaced with z = 1.
        /// </summary>
        public Mat3 lookAt(in Vec3 target, in Vec3 eye)
        {
            Vec3 forward = (target - eye).NormalizedCopy();
            if (forward.Length == 0f)
            {
                forward.z = 1f;
            }

            Vec3 side = Vec3.CrossProduct(forward, Vec3.Up).NormalizedCopy();
            if (side.Length == 0f)
            {
                forward.x += 0.0001f;
                side = Vec3.CrossProduct(forward, Vec3.Up).NormalizedCopy();
            }

            Vec3 up = Vec3.CrossProduct(side, forward);
            side.w = -Vec3.DotProduct(side, eye);
            forward.w = -Vec3.DotProduct(forward, eye);
            up.w = -Vec3.DotProduct(up, eye);
            return new Mat3(side, forward, up);
        }

        /// <summary>
        /// Relaunches the tracked bolt at cible and edits the shared BallistaStack in place. The
        /// start is lifted by 1.12 eye heights and the aim point by 0.88, so the bolt flies
        /// slightly downward at the upper body: with an eye height of 1.7, the start rises 1.904
        /// and the aim point 1.496. The lift adds to pos, so callers reset pos before each bounce.
        /// </summary>
        private void RicochetBallista(BallistaStack missile, Agent cible)
        {
            float eyeGlobalHeight = cible.GetEyeGlobalHeight();
            missile.pos.z += eyeGlobalHeight * 1.12f;
            Vec3 position = cible.Position;
            position.z += eyeGlobalHeight * 0.88f;
            Vec3 dir = position - missile.pos;
            dir.Normalize();
            missile.dir = dir;
            missile.ori = lookAt(in position, in missile.pos);
            Mission.Current.AddCustomMissile(missile.agt, missile.ammo, missile.pos, missile.dir, missile.ori, missile.bspeed, missile.speed, missile.Rigd, null, missile.idx);
        }

        /// <summary>
        /// Entry point from MyBallistaAIcs. The bolt starts with five ricochets and is registered
        /// under the shooter's index before it is launched, so its first collision already finds it
        /// in Shoot.
        /// </summary>
        public void ShotBallista(MissionWeapon _ammoWeapon, Agent shooterAgent, EquipmentIndex weaponIndex, Vec3 position, Vec3 velocity, Agent Target, bool hasRigidBody, int forcedMissileIndex)
        {
            short Ric = 5;
            Vec3 dir = velocity;
            float mspeed = _ammoWeapon.CurrentUsageItem.MissileSpeed;
            // Normalize turns dir into a unit vector, and the float it returns becomes the speed,
            // capped by Power: a return of 500 with Power 320 gives 320.
            float speed = Math.Min(iPower, dir.Normalize());
            BallistaStack bolt = new BallistaStack
            {
                agt = shooterAgent,
                ammo = _ammoWeapon,
                pos = position,
                dir = dir,
                bspeed = mspeed,
                speed = speed,
                Rigd = hasRigidBody,
                obj = null,
                idx = forcedMissileIndex,
                Ricochet = Ric
            };
            Shoot.Add(shooterAgent.Index, bolt);
            bolt.ammo.SetRandomGlossMultiplier(2);
            RicochetBallista(bolt, Target);
        }

        /// <summary>
        /// Continues a tracked bolt. Each collision spends one ricochet. Hitting a human kills it
        /// and relaunches the bolt at that human's nearest active teammate within 11. Hitting
        /// anything else, or finding no teammate, ends the chain. The collision that brings the
        /// count to 0 can still relaunch, but the entry is then removed, so the hit after it is not
        /// followed.
        /// </summary>
        public override void OnMissileCollisionReaction(Mission.MissileCollisionReaction collisionReaction, Agent attackerAgent, Agent attachedAgent, sbyte attachedBoneIndex)
        {
            try
            {
                // Skips collisions with no shooter and those where the bolt strikes its own
                // shooter.
                if (attackerAgent is null || attachedAgent == attackerAgent)
                {
                    return;
                }
                int Idx = attackerAgent.Index;

                if (Shoot.TryGetValue(Idx, out BallistaStack sht))
                {
                    sht.Ricochet -= 1;
                    if (attachedAgent != null && attachedAgent.IsHuman)
                    {
                        sht.pos = attachedAgent.Position;
                        Agent Target = null;
                        // Starts above the 11 search radius, so any teammate found replaces it.
                        float minDist = 999;
                        foreach (Agent enemy in Mission.Current.GetNearbyAllyAgents(attachedAgent.Position.AsVec2, 11, attachedAgent.Team))
                        {
                            // The struck agent is excluded, since it is one of its own team's
                            // agents near its own position.
                            if (enemy.IsActive() && enemy.Index != attachedAgent.Index)
                            {
                                float dist = enemy.Position.Distance(attachedAgent.Position);
                                if (minDist > dist)
                                {
                                    minDist = dist;
                                    Target = enemy;
                                }
                            }
                        }
                        // The struck agent dies whether or not a next target exists; with no
                        // attacker passed, the blow's owner index is the victim's own.
                        KillAgentCheat(null, attachedAgent);
                        if (Target != null)
                        {
                            RicochetBallista(sht, Target);
                        }
                        else
                        {
                            sht.Ricochet = 0;
                        }
                    }
                    else
                    {
                        sht.Ricochet = 0;
                    }
                    if (sht.Ricochet < 1)
                    {
                        Shoot.Remove(Idx);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown.
                LogHelper.WriteToFile(ex.Message, "OnMissileCollisionReaction error");
            }
        }

        public override void OnRegisterBlow(Agent attacker, Agent victim, GameEntity realHitEntity, Blow b, ref AttackCollisionData collisionData)
        {
            base.OnRegisterBlow(attacker, victim, realHitEntity, b, ref collisionData);
        }

        /// <summary>
        /// Kills agent with one registered blow of 2000 blunt damage at its head bone, placed at
        /// eye height and swung along the agent's local x axis turned into world space. Does
        /// nothing when running as a network client or replay. With atk null, the blow's owner is
        /// the victim itself.
        /// </summary>
        public void KillAgentCheat(Agent atk, Agent agent)
        {
            if (GameNetwork.IsClientOrReplay)
            {
                return;
            }
            Blow blow = new Blow(atk != null ? atk.Index : agent.Index)
            {
                DamageType = DamageTypes.Blunt,
                BoneIndex = agent.Monster.HeadLookDirectionBoneIndex,
                Position = agent.Position
            };
            blow.Position.z += agent.GetEyeGlobalHeight();
            blow.BaseMagnitude = 2000f;
            blow.WeaponRecord.FillWith(null, -1, -1);
            blow.InflictedDamage = 2000;
            Vec3 v = new Vec3(1f, 0f, 0f, -1f);
            MatrixFrame frame = agent.Frame;
            blow.SwingDirection = frame.rotation.TransformToParent(v);
            blow.SwingDirection.Normalize();
            blow.Direction = blow.SwingDirection;
            blow.DamageCalculated = true;
            agent.RegisterBlow(blow);
        }

        public override void OnFormationUnitsSpawned(Team team)
        {
            base.OnFormationUnitsSpawned(team);
            // Only field battles qualify; with DefenderOnly set, any team not on the defender side
            // is also skipped. Deployment is armed only when the spawning team is the player's.
            if (Mission.Current.MissionTeamAIType != Mission.MissionTeamAITypeEnum.FieldBattle || (team.Side != BattleSideEnum.Defender && bDefenderOnly))
            {
                return;
            }
            if (team.IsPlayerTeam)
            {
                bBallistaDeploy = true;
            }
        }

        /// <summary>
        /// Chooses the player-team formation to crew the machines from those with at least nbPilots
        /// units. A Ranged formation wins whenever one is seen; otherwise the first formation with
        /// no mounted unit is kept. Returns null when none qualifies.
        /// </summary>
        private Formation Ballistaformation(int nbPilots)
        {
            Formation formation = null;
            foreach (Formation item in Mission.Current.PlayerTeam.Formations.Where((Formation f) => f.CountOfUnits >= nbPilots))
            {
                if (item.FormationIndex == FormationClass.Ranged)
                {
                    formation = item;
                }
                else if (!item.HasAnyMountedUnit && formation == null)
                {
                    formation = item;
                }
            }
            return formation;
        }

        /// <summary>
        /// Orders f onto every created machine; BallistaFormation lets OnObjectUsed recognise its
        /// members when they reach one.
        /// </summary>
        private void attachPilotToBallista(Formation f)
        {
            for (int i = 0; i < Batterie_count; i++)
            {
                f.StartUsingMachine(myWpn[i].Wpn.usableMachine, true);
            }
            BallistaFormation=f;
        }

        private void BallistaDeploy(Team team)
        {
            // One ballista per 50 active agents, plus one, capped at MaxBallista: 120 agents give
            // 120 / 50 + 1 = 3, and 400 give 9, cut to 8.
            int baln = (team.ActiveAgents.Count / 50) + 1;
            Batterie_Nb = Math.Min(MaxBallista, baln);
            Formation formation = Ballistaformation(Batterie_Nb);
            if (formation == null)
            {
                return;
            }
            // The line starts 3 units from the formation's first unit toward the enemies' average
            // position and runs sideways along perp, with one machine every 3 units.
            Vec3 vecPos = formation.GetUnitWithIndex(0).Position;
            Vec2 dir = (GetEnemyPos(team) - vecPos.AsVec2).Normalized();
            Vec2 lineStart = vecPos.AsVec2 + dir * 3;
            vecPos.x = lineStart.X;
            vecPos.y = lineStart.Y;
            Vec2 perp = new Vec2(dir.Y, -dir.X);
            for (int i = 0; i < Batterie_Nb; i++)
            {
                // Each slot's height is snapped to the ground; x and y were set on the previous
                // pass.
                vecPos.z = Mission.Current.Scene.GetGroundHeightAtPosition(vecPos);
                // Each machine faces the first active enemy, not the average position used to lay
                // out the line.
                MatrixFrame matrix = new MatrixFrame
                {
                    origin = vecPos,
                    rotation = lookAt(GetFirstEny(), in vecPos)
                };
                AddBallista(matrix);
                Vec2 nextSlot = vecPos.AsVec2 + perp * 3;
                vecPos.x = nextSlot.X;
                vecPos.y = nextSlot.Y;
            }
            if (formation != null && bAttachPilot)
            {
                attachPilotToBallista(formation);
            }
        }

        /// <summary>
        /// Position of the first active agent of the player's enemy team, or of the main agent when
        /// that team has none.
        /// </summary>
        private Vec3 GetFirstEny()
        {
            Vec3 ret = Agent.Main.Position;
            foreach (Agent enemy in Mission.Current.PlayerEnemyTeam.ActiveAgents)
            {
                ret = enemy.Position;
                break;
            }
            return ret;
        }

        private Vec2 GetEnemyPos(Team team)
        {
            return Mission.Current.GetAveragePositionOfEnemies(team);
        }

        /// <summary>
        /// Spawns a ballista prefab at matrix and fills the next slot: it aims at troops, fires the
        /// named projectile, starts with 40 shots and is forced into use. Batterie_count rises
        /// last, so a null prefab or a logged exception leaves the slot free for the next call.
        /// </summary>
        private void AddBallista(MatrixFrame matrix)
        {
            try
            {
                MissionObject missionObject = Mission.Current.CreateMissionObjectFromPrefab("ballista_a", matrix);
                if (missionObject == null)
                {
                    return;
                }
                myWpn[Batterie_count].Wpn = (Ballista) missionObject;
                myWpn[Batterie_count].obj = missionObject;
                myWpn[Batterie_count].Wpn.Focus = RangedSiegeWeapon.FiringFocus.Troops;
                myWpn[Batterie_count].Wpn.MissileItemID = "ballista_projectile";
                myWpn[Batterie_count].Wpn.startingAmmoCount = 40;
                myWpn[Batterie_count].Wpn.ForcedUse = true;
                myWpn[Batterie_count].Wpn.GetOrder(Mission.Current.PlayerTeam.Side);
                Batterie_count++;

            }
            catch (Exception ex)
            {
                LogHelper.WriteToFile(ex.Message, "AddBallista");
            }

        }

        /// <summary>
        /// Gives the machine that this agent now pilots its own MyBallistaAIcs and marks the slot
        /// so OnMissionTick ticks it; an agent piloting none of the created machines changes
        /// nothing.
        /// </summary>
        private void addEngine(Agent userAgent)
        {
            for(int i=0;i < Batterie_count; i++)
            {
                if (myWpn[i].Wpn.usableMachine.PilotAgent!=null && myWpn[i].Wpn.usableMachine.PilotAgent.Index == userAgent.Index)
                {
                    myWpn[i].Egn = new MyBallistaAIcs(this, myWpn[i].Wpn);
                    myWpn[i].Pilot = userAgent;
                    myWpn[i].EgnOk = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Takes over crewmen who reach the created machines. Only runtime-created objects whose
        /// text form contains StandingPoint, used by members of BallistaFormation, pass. The
        /// agent's target frame is cleared, its movement is set to Action and its controller to
        /// None so its own AI stops driving it, and then addEngine attaches the aiming logic.
        /// </summary>
        public override void OnObjectUsed(Agent userAgent, UsableMissionObject usedObject)
        {
            base.OnObjectUsed(userAgent, usedObject);
            if (!bBallistaDeploy)
            {
                return;
            }
            if (!usedObject.CreatedAtRuntime)
            {
                return;
            }
            if (!usedObject.ToString().Contains("StandingPoint"))
            {
                return;
            }
            if (userAgent.Formation != BallistaFormation)
            {
                return;
            }
            userAgent.ClearTargetFrame();
            userAgent.MovementFlags = Agent.MovementControlFlag.Action;
            userAgent.Controller = Agent.ControllerType.None;
            addEngine(userAgent);
        }

        /// <summary>
        /// Does its work only while a main agent exists and is player-controlled and deployment is
        /// armed. The first such tick with the order menu closed and E pressed, or with AutoSpawn
        /// on, deploys once and reports the count. After that, every tick drives each crewed
        /// ballista's AI.
        /// </summary>
        public override void OnMissionTick(float dt)
        {
            base.OnMissionTick(dt);
            if (Mission.Current.MainAgent == null)
            {
                return;
            }
            if (Agent.Main.Controller == Agent.ControllerType.AI)
            {
                return;
            }
                        
            if (!bBallistaDeploy)
            {
                return;
            }

            if(!bInitBallista)
            {
                if (!Mission.Current.IsOrderMenuOpen)
                {
                    if (Input.IsKeyPressed(InputKey.E) || bAutoSpawn)
                    {
                        bInitBallista = true;
                        BallistaDeploy(Agent.Main.Team);
                        InformationManager.DisplayMessage(new InformationMessage($"Ballistas added : {Batterie_count}"));
                    }
                }
            }

            if (Batterie_count > 0)
            {
                for(int i=0;i < Batterie_count; i++)
                {
                    if (myWpn[i].EgnOk)
                    {
                        myWpn[i].Egn.OnTick(dt);
                    }
                }                
            }
        }

        /// <summary>
        /// Clears only crewed slots, then resets the count so the array is treated as empty, and
        /// drops the bolts still tracked.
        /// </summary>
        public override void OnRemoveBehaviour()
        {
            base.OnRemoveBehaviour();
            if (Batterie_count > 0)
            {
                for (int i = 0; i < Batterie_count; i++)
                {
                    if (myWpn[i].EgnOk)
                    {
                        LogHelper.WriteToFile($"stop {myWpn[i].Egn} : {myWpn[i].Wpn}", "OnRemoveBehaviour");
                        myWpn[i].Egn = null;
                        myWpn[i].Wpn = null;
                        myWpn[i].obj = null;
                        myWpn[i].EgnOk = false;
                        myWpn[i].Pilot = null;
                    }
                }
            }
            Batterie_count = 0;
            Shoot.Clear();
        }
    }
}
