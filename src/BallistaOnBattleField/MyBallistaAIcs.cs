/*
 * Aims and fires one created ballista for an AI pilot and hands each shot to
 * BallistaLogic.ShotBallista for the bouncing bolt. BallistaLogic ticks it through OnTick.
 * FindNextTarget runs when a reload ends and whenever an idle machine without a target has run out
 * its delay. The target is the nearest active enemy among the first 15 found within 150 of the
 * pilot, and it is dropped when it becomes inactive, after four failed line-of-fire checks, or
 * once shot.
 */
using System;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace BallistaOnBattleField
{
    internal class MyBallistaAIcs : RangedSiegeWeaponAi
    {
        private const int MaxTargetEvaluationCount = 15;

        private Agent _target;

        private float _delayTimer;

        private float _delayDuration;

        private int _cannotShootCounter;

        private Timer _targetEvaluationTimer;
        private BallistaLogic _BL;

        /// <summary>
        /// The first target search waits 1 s, and the evaluation timer allows a line-of-fire check
        /// every 0.5 s of mission time.
        /// </summary>
        public MyBallistaAIcs(BallistaLogic BL, RangedSiegeWeapon rangedSiegeWeapon)
        : base(rangedSiegeWeapon)
    {
            _delayDuration = 1f;
            _BL = BL;
            (UsableMachine as RangedSiegeWeapon).OnReloadDone += FindNextTarget;
            _delayTimer = _delayDuration;
            _targetEvaluationTimer = new Timer(MBCommon.GetTime(MBCommon.TimeType.Mission), 0.5f);
        }

        public void FindNextTarget()
        {
            if (UsableMachine.PilotAgent != null)               
            {
                this._target = GetTarget();
                SetTargetingTimer();
            }
        }
        /// <summary>
        /// k counts every enemy examined, inactive ones included, so the scan stops after the 15th.
        /// Returns null when no active enemy is found.
        /// </summary>
        private Agent GetTarget()
        {
            Agent agent = null;
            float minDist = 999;
            Vec2 pilotPosition = UsableMachine.PilotAgent.Position.AsVec2;
            Team playerTeam = Mission.Current.PlayerTeam;
            int k = 1;
            foreach (Agent enemy in Mission.Current.GetNearbyEnemyAgents(pilotPosition, 150, playerTeam))
            {
                if (enemy.IsActive())
                {
                    float dist = enemy.Position.AsVec2.Distance(pilotPosition);
                    if (minDist>dist)
                    {
                        minDist = dist;
                        agent = enemy;
                    }
                }
                k++;
                if (k > MaxTargetEvaluationCount)
                {
                    break;
                }
            }                      
            return agent;
        }

        /// <summary>
        /// Skips when the machine has no pilot, when the player pilots it, or when the pilot's
        /// formation holds fire. An AI pilot reloads manually while the weapon is Reloading.
        /// </summary>
        public void OnTick(float dt)
        {
            if (UsableMachine is null || UsableMachine.PilotAgent is null)
            {
                return;
            }
            if (UsableMachine.PilotAgent == Agent.Main)
            {
                return;
            }
            if (UsableMachine.PilotAgent.Formation.FiringOrder.OrderType == OrderType.HoldFire)
            {
                return;
            }
            RangedSiegeWeapon rangedSiegeWeapon = UsableMachine as RangedSiegeWeapon;
            if (rangedSiegeWeapon.State == RangedSiegeWeapon.WeaponState.Reloading && rangedSiegeWeapon.PilotAgent != null && !rangedSiegeWeapon.PilotAgent.IsPlayerControlled)
            {
                rangedSiegeWeapon.ManualReload();
            }
            if (dt > 0f && _target == null && rangedSiegeWeapon.State == RangedSiegeWeapon.WeaponState.Idle)
            {
                // The delay is checked before it is decremented, so the search runs on the tick
                // after it reaches zero.
                if (_delayTimer <= 0f)
                {
                    FindNextTarget();
                }
                _delayTimer -= dt;
            }
            if (_target == null)
            {
                return;
            }
            if (!_target.IsActive())
            {
                _target = null;
                return;
            }

            if (rangedSiegeWeapon.State == RangedSiegeWeapon.WeaponState.Idle && rangedSiegeWeapon.UserCount > 0)
            {
                // Line of fire is checked at most every 0.5 s. Four failures, not necessarily in a
                // row, drop the target and restart the delay.
                if (_targetEvaluationTimer.Check(MBCommon.GetTime(MBCommon.TimeType.Mission)))
                {
                    if (!rangedSiegeWeapon.CanShootAtBox(_target.CollisionCapsule.GetBoxMin(), _target.CollisionCapsule.GetBoxMax()))
                    {
                        _cannotShootCounter++;
                    }
                }
                if (_cannotShootCounter >= 4)
                {
                    _target = null;
                    SetTargetingTimer();
                    _cannotShootCounter = 0;
                    return;
                }
                // Once aiming reports on target, the delay counts down again before firing. After
                // the shot the target is cleared, so the next one is chosen after a new delay.
                if (rangedSiegeWeapon.AimAtTarget(_target.Position) && rangedSiegeWeapon.PilotAgent != null)
                {
                    _delayTimer -= dt;
                    if (_delayTimer <= 0f)
                    {
                        rangedSiegeWeapon.Shoot();
                        ShotBallista();
                        _target = null;
                        SetTargetingTimer();
                        _cannotShootCounter = 0;
                        _targetEvaluationTimer.Reset(MBCommon.GetTime(MBCommon.TimeType.Mission));
                    }
                }
                return;
            }
            // Busy or unmanned: the interval restarts every such tick, so checks resume a full 0.5
            // s after the machine goes idle again.
            _targetEvaluationTimer.Reset(MBCommon.GetTime(MBCommon.TimeType.Mission));
        }

        /// <summary>
        /// 1 s plus half of RandomFloat: a RandomFloat of 0.4 gives 1.2 s.
        /// </summary>
        private void SetTargetingTimer()
        {
            _delayTimer = _delayDuration + MBRandom.RandomFloat * 0.5f;
        }

        /// <summary>
        /// Builds a burning ballista projectile under the pilot's team banner and passes it, with
        /// the pilot's position and the current target, to BallistaLogic.ShotBallista unless the
        /// formation holds fire. It reads _target, so it must run before the target is cleared.
        /// </summary>
        private void ShotBallista()
        {
            ItemObject itemObjectById = MyItems.GetItemObjectById("ballista_projectile_burning");
            MissionWeapon ammoWeapon = new MissionWeapon(itemObjectById, UsableMachine.PilotAgent.Team.Banner);
            Agent pilotAgent = UsableMachine.PilotAgent;
            EquipmentIndex weaponIndex = EquipmentIndex.Weapon0;
            Vec3 position = pilotAgent.Position;
            Vec3 velocity = _target.Position + position;
            bool hasRigidBody = false;
            int forcedMissileIndex = -1;
            if (pilotAgent.Formation.FiringOrder.OrderType != OrderType.HoldFire)
            {
                _BL.ShotBallista(ammoWeapon, pilotAgent, weaponIndex, position, velocity, _target, hasRigidBody, forcedMissileIndex);
            }
        }

        public class MyItems
        {
            /// <summary>
            /// Weights each item 1 when its StringId matches and 0 otherwise, so the random pick
            /// lands on an item with that id.
            /// </summary>
            public static ItemObject GetItemObjectById(string stringID)
            {
                return ItemObject.All.GetRandomElement(new Func<ItemObject, float>((ItemObject a) => (a.StringId == stringID) ? 1f : 0f));
            }
        }
    }
}
