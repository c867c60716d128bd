using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GunV1.Tests;

/// <summary>
/// Reaches GameWindow's private state and methods, so the tests drive the game's own code as it
/// stands.
/// </summary>
internal static class Private
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static object? Get(this object target, string name)
    {
        FieldInfo? field = target.GetType().GetField(name, Members);
        return field is not null ? field.GetValue(target) : target.GetType().GetProperty(name, Members)!.GetValue(target);
    }

    public static void Set(this object target, string name, object? value)
    {
        FieldInfo? field = target.GetType().GetField(name, Members);
        if (field is not null) field.SetValue(target, value);
        else target.GetType().GetProperty(name, Members)!.SetValue(target, value);
    }

    public static object? Call(this object target, string name, params object?[] arguments) =>
        target.GetType().GetMethod(name, Members)!.Invoke(target, arguments);

    public static string Mode(this GameWindow game) => game.Get("mode")!.ToString();

    public static List<object> Items(this GameWindow game, string name) => [.. ((System.Collections.IEnumerable)game.Get(name)!).Cast<object>()];

    public static void Press(this GameWindow game, Keys key) => game.Call("OnKeyDown", new KeyEventArgs(key));

    public static void Frames(this GameWindow game, int count)
    {
        for (int frame = 0; frame < count; frame++) game.Call("UpdateGame", 0.05);
    }

    /// <summary>
    /// Clicks where the crosshair meets the opponent's chest, by the mapping that DrawWeapon and
    /// ShootAt share; the opponent must stand straight ahead.
    /// </summary>
    public static void ShootAtChest(this GameWindow game, object opponent)
    {
        Size size = game.ClientSize;
        var chest = (PointF)game.Call("ProjectPoint", (float)(double)opponent.Get("X")!, (float)(double)opponent.Get("Z")!, 1.05f, size.Height * 0.42f)!;
        int aimY = (int)Math.Round(size.Height / 2f + (chest.Y - size.Height / 2f) / 0.55f);
        game.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, size.Width / 2, aimY, 0));
    }
}
