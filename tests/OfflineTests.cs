/*
 * Drives a single GameWindow with no network, through the reflection helpers, to check shooting,
 * cover, build limits and the shrinking zone. Each test starts with StartStraightAhead and
 * advances time only through Frames, 0.05 s per frame, so every duration below is a count of
 * frames.
 */
namespace GunV1.Tests;

public class OfflineTests
{
    /// <summary>
    /// Enter must start a round with exactly one opponent; moving it to X 0 meets the
    /// straight-ahead rule of ShootAtChest.
    /// </summary>
    private static (GameWindow Game, object Bot) StartStraightAhead()
    {
        GameWindow game = new();
        game.Press(Keys.Enter);
        object bot = Assert.Single(game.Items("opponents"));
        bot.Set("X", 0.0);
        return (game, bot);
    }

    [Fact]
    public void EnterStartsARoundThatAShotAtTheBotWins()
    {
        var (game, bot) = StartStraightAhead();
        using (game)
        {
            Assert.Equal("Playing", game.Mode());
            Assert.True((bool)bot.Get("Alive")!);

            // A click near the bottom of the window misses, and the round goes on.
            game.Call("OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, game.ClientSize.Width / 2, game.ClientSize.Height - 10, 0));
            Assert.Equal("MISSED SHOT", game.Get("toast"));
            Assert.Equal("Playing", game.Mode());

            game.Frames(6);
            // Six frames pass, 0.3 s, so the bot is put back at X 0 before the aimed shot.
            bot.Set("X", 0.0);
            game.ShootAtChest(bot);
            Assert.False((bool)bot.Get("Alive")!);
            Assert.Equal("Won", game.Mode());
        }
    }

    [Fact]
    public void CoverBlocksShotsBothWaysAndStopsThePlayer()
    {
        var (game, bot) = StartStraightAhead();
        using (game)
        {
            // Q builds one wall straight ahead, at X 0 and Z 5.5.
            game.Press(Keys.Q);
            object wall = Assert.Single(game.Items("walls"));
            Assert.Equal(0, (double)wall.Get("X")!, 6);
            Assert.Equal(5.5, (double)wall.Get("Z")!, 6);

            game.ShootAtChest(bot);
            Assert.True((bool)bot.Get("Alive")!);

            // Past 1.6 s the bot would fire; the wall keeps health full, and holding W ends at it.
            game.Press(Keys.W);
            // 50 frames is 2.5 s.
            game.Frames(50);
            Assert.Equal(100.0, game.Get("health"));
            Assert.InRange((double)game.Get("playerZ")!, 3, 4.5);
        }
    }

    [Fact]
    public void WallsNeedRoomAndStopAtFive()
    {
        var (game, _) = StartStraightAhead();
        using (game)
        {
            game.Call("TryBuildCover", 0.0, 0.0, 0.0, true);
            // A second wall one unit from the first has no room, so the count stays at one.
            game.Call("TryBuildCover", 1.0, 0.0, 0.0, true);
            Assert.Equal("FIND ROOM TO BUILD!", game.Get("toast"));
            Assert.Single(game.Items("walls"));

            // Tried six units apart, the walls at -12, -6, 6 and 12 bring the count to five, and
            // the one at 18 is refused.
            foreach (double x in new[] { -12.0, -6.0, 6.0, 12.0, 18.0 }) game.Call("TryBuildCover", x, 0.0, 0.0, true);
            Assert.Equal("NO MORE BUILD MATERIALS!", game.Get("toast"));
            Assert.Equal(5, game.Items("walls").Count);
        }
    }

    [Fact]
    public void TheZoneDrainsShrinksAndEndsTheRound()
    {
        var (game, bot) = StartStraightAhead();
        using (game)
        {
            game.Set("playerX", 30.0);
            // At X 30 one frame already drains health.
            game.Frames(1);
            Assert.True((double)game.Get("health")! < 100);

            // A collapse spares a bot inside the new edge and catches one left outside it.
            game.Set("playerX", 0.0);
            // 601 frames is 30.05 s, after which the zone has shrunk from 32 to 24.
            game.Frames(601);
            Assert.Equal(24.0, game.Get("arena"));
            Assert.True((bool)bot.Get("Alive")!);
            Assert.Equal("Playing", game.Mode());

            bot.Set("X", 30.0);
            // With 0.01 s left, the next collapse falls within one frame.
            game.Set("collapseIn", 0.01);
            game.Frames(1);
            Assert.Equal("OPPONENT CAUGHT IN THE STORM!", game.Get("toast"));
            Assert.Equal("Won", game.Mode());

            game.Press(Keys.Enter);
            // In the next round, standing outside with 1 health loses within three frames.
            game.Set("playerX", 30.0);
            game.Set("health", 1.0);
            game.Frames(3);
            Assert.Equal("Lost", game.Mode());

            // Enter resets health to 100 and the zone to 32.
            game.Press(Keys.Enter);
            Assert.Equal("Playing", game.Mode());
            Assert.Equal(100.0, game.Get("health"));
            Assert.Equal(32.0, game.Get("arena"));
        }
    }
}
