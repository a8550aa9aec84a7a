// Stand-in for the game's TaleWorlds.Core, which can't be had here: only what the module calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaleWorlds.Core
{
    public enum BattleSideEnum { Defender, Attacker }

    public enum FormationClass { Infantry, Ranged, Cavalry, HorseArcher }

    public enum EquipmentIndex { Weapon0 }

    public enum DamageTypes { Cut, Pierce, Blunt }

    public class Banner
    {
    }

    public class WeaponComponentData
    {
        public int MissileSpeed { get; set; }
    }

    public class ItemObject
    {
        /// <summary>
        /// The game's items that the module uses: the ballista's bolts.
        /// </summary>
        public static readonly List<ItemObject> All = new List<ItemObject>
        {
            new ItemObject("ballista_projectile", 60),
            new ItemObject("ballista_projectile_burning", 60)
        };

        public ItemObject(string stringId, int missileSpeed)
        {
            StringId = stringId;
            PrimaryWeapon = new WeaponComponentData { MissileSpeed = missileSpeed };
        }

        public string StringId { get; }

        public WeaponComponentData PrimaryWeapon { get; }
    }

    public struct MissionWeapon
    {
        public MissionWeapon(ItemObject item, Banner banner)
        {
            Item = item;
        }

        public ItemObject Item { get; }

        public WeaponComponentData CurrentUsageItem => Item.PrimaryWeapon;

        /// <summary>
        /// Only changes how the weapon looks; nothing is drawn here.
        /// </summary>
        public void SetRandomGlossMultiplier(int seed)
        {
        }
    }

    public static class MBRandom
    {
        private static readonly Random Random = new Random();

        public static float RandomFloat => (float)Random.NextDouble();
    }

    public static class Extensions
    {
        /// <summary>
        /// Picks an element with a chance in proportion to its weight; default when all weigh 0.
        /// </summary>
        public static T GetRandomElement<T>(this IEnumerable<T> elements, Func<T, float> weight)
        {
            float left = MBRandom.RandomFloat * elements.Sum(weight);
            foreach (T element in elements)
            {
                float w = weight(element);
                if (w > 0f && (left -= w) < 0f)
                {
                    return element;
                }
            }
            return default(T);
        }
    }

    /// <summary>
    /// Check is true once the duration has run since the start, and then starts again.
    /// </summary>
    public class Timer
    {
        private readonly float _duration;
        private float _start;

        public Timer(float gameTime, float duration)
        {
            _start = gameTime;
            _duration = duration;
        }

        public bool Check(float gameTime)
        {
            if (gameTime - _start < _duration)
            {
                return false;
            }
            _start = gameTime;
            return true;
        }

        public void Reset(float gameTime)
        {
            _start = gameTime;
        }
    }

    public class InformationMessage
    {
        public InformationMessage(string information)
        {
            Information = information;
        }

        public string Information { get; }
    }

    public static class InformationManager
    {
        public static void DisplayMessage(InformationMessage message)
        {
            Console.WriteLine(message.Information);
        }
    }
}
