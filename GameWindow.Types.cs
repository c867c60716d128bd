/*
 * Private data types for the window: a mutable opponent with position, health and timers, four
 * game modes, and a fixed wall placement.
 */
namespace GunV1;

internal sealed partial class GameWindow : Form
{
    private sealed class Opponent
    {
        /// <summary>
        /// A new opponent starts alive as a non-human BOT with 100 health, zero strafe, attack
        /// timer 1.6 and a strafe-change timer from 0.8 to just under 2.3.
        /// </summary>
        public Opponent(int id, Color paint, double x, double z) { Id = id; Paint = paint; X = x; Z = z; Name = "BOT"; Health = 100; StrafeChangeIn = 0.8 + Random.Shared.NextDouble() * 1.5; NextAttack = 1.6; Alive = true; }

        public int Id { get; }

        public Color Paint { get; }

        public double X { get; set; }

        public double Z { get; set; }

        public string Name { get; set; }

        public double Health { get; set; }

        public bool IsHuman { get; set; }

        public double Strafe { get; set; }

        public double StrafeChangeIn { get; set; }

        public double NextAttack { get; set; }

        public bool Alive { get; set; }
    }

    private enum GameMode
    {
        Menu,
        Playing,
        Won,
        Lost
    }

    private sealed class BuildWall(double x, double z, double yaw)
    {
        public double X { get; } = x;

        public double Z { get; } = z;

        public double Yaw { get; } = yaw;
    }
}
