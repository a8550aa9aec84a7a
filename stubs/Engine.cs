// Stand-in for the game's TaleWorlds.Engine and TaleWorlds.InputSystem, which can't be had here.
namespace TaleWorlds.Engine
{
    using TaleWorlds.Library;

    public class GameEntity
    {
    }

    /// <summary>
    /// A field whose ground rises evenly along x.
    /// </summary>
    public class Scene
    {
        private readonly float _rise;

        public Scene(float rise)
        {
            _rise = rise;
        }

        public float GetGroundHeightAtPosition(Vec3 position) => position.x * _rise;
    }
}

namespace TaleWorlds.InputSystem
{
    public enum InputKey { E }

    public static class Input
    {
        /// <summary>
        /// The key the player pressed in the current tick; Mission.Tick clears it.
        /// </summary>
        public static InputKey? PressedKey { get; set; }

        public static bool IsKeyPressed(InputKey key) => PressedKey == key;
    }
}
