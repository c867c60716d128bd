/*
 * Runs a small first-person arena shooter in a WinForms window, with a 16 ms timer driving both
 * the simulation and repainting. Each tick, AdvanceFrame measures elapsed time, runs UpdateGame
 * only while a round is in play, then invalidates so that OnPaint redraws the scene, HUD, weapon
 * and any overlay. A single perspective mapping, ProjectPoint, built from the player position and
 * view yaw, is shared by ground, opponent and wall drawing and by hit testing in ShootAt. In LAN
 * play the host simulates the safe zone, walls and round clock and sends snapshots. The client
 * sends only its own position and build requests and copies the host's arena, timer and walls from
 * the messages drained at the start of each update.
 */
using System.Drawing.Drawing2D;
using System.Net;
using System.Net.Sockets;

namespace GunV1;

internal sealed partial class GameWindow : Form
{
    /// <summary>
    /// Palette for the offline bot; BeginGame paints its one bot with entry 0.
    /// </summary>
    private static readonly Color[] OpponentPaint = [Color.FromArgb(214, 76, 55)];
    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, so simulation, input handlers and painting
    /// all touch these fields from one thread without locking; 16 ms gives roughly 60 ticks a
    /// second.
    /// </summary>
    private readonly System.Windows.Forms.Timer frameTimer = new() { Interval = 16 };
    /// <summary>
    /// Monotonic clock that AdvanceFrame reads to derive each frame's time step.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Keys currently held: added on key down, removed on key up, and cleared on focus loss, round
    /// start and round end so a key held across those moments cannot keep the player moving.
    /// </summary>
    private readonly HashSet<Keys> pressed = [];
    /// <summary>
    /// Holds a single entry per round: a bot offline, or the human proxy (the same object as
    /// networkOpponent) in LAN play; the win check tests that every entry is dead.
    /// </summary>
    private readonly List<Opponent> opponents = [];
    /// <summary>
    /// Built cover, at most five; used for movement collision, line of sight and drawing, and on a
    /// client replaced wholesale by each host snapshot.
    /// </summary>
    private readonly List<BuildWall> walls = [];
    private readonly Random random = new();
    /// <summary>
    /// Live LAN session; null when offline or after CloseNetwork.
    /// </summary>
    private NetworkSession? network;
    /// <summary>
    /// Non-null only while waiting for a peer to connect as host; it switches the host button label
    /// and blocks Enter from starting an offline game.
    /// </summary>
    private CancellationTokenSource? hostingCancellation;
    /// <summary>
    /// Remote player's proxy in the opponents list, overwritten by each incoming "state" message.
    /// </summary>
    private Opponent? networkOpponent;
    private bool isHost;
    private bool networkGame;
    /// <summary>
    /// Seconds until the next state message; reset to 0.05, which sends about 20 messages a second.
    /// </summary>
    private double networkSendCooldown;
    private GameMode mode = GameMode.Menu;
    /// <summary>
    /// Safe zone radius in world units (starts at 32, shrinks by 8 per collapse, never below 8) and
    /// seconds until the next collapse.
    /// </summary>
    private double arena = 32, collapseIn = 30;
    private double health = 100;
    /// <summary>
    /// The view direction used everywhere is playerYaw plus cameraYawOffset; the flash and cooldown
    /// fields count down toward zero in UpdateGame.
    /// </summary>
    private double lastFrame, elapsed, playerX, playerZ, playerYaw, cameraYawOffset, hitShake, hitFlash, shotCooldown, muzzleFlash, buildCooldown;
    /// <summary>
    /// Last cursor position; its X steers the camera yaw and its Y sets the crosshair height.
    /// </summary>
    private Point mouseAim;
    private int takedowns;
    private string toast = "", networkStatus = "";
    private double toastUntil;
    /// <summary>
    /// Button areas are assigned while the overlay is painted, so clicks are tested against the
    /// last painted layout; before the first paint they are empty and nothing matches.
    /// </summary>
    private Rectangle startButton, hostButton, joinButton;

    public GameWindow()
    {
        Text = "GunV1";
        ClientSize = new Size(1280, 800); MinimumSize = new Size(800, 540); StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 18, 15); mouseAim = new Point(ClientSize.Width / 2, ClientSize.Height / 2);
        KeyPreview = true; DoubleBuffered = true;
        // User painting into an optimized double buffer keeps the full-window redraw each tick
        // from flickering.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // The timer starts at once, so the menu is also repainted every tick even though no
        // simulation runs there.
        frameTimer.Tick += (_, _) => AdvanceFrame(); frameTimer.Start();
    }
    private void AdvanceFrame()
    {
        // The step is clamped to 0–50 ms, so a stall such as a 300 ms window drag is simulated as
        // 50 ms and movement, zone damage and timers cannot jump by a large amount in one frame.
        double t = clock.Elapsed.TotalSeconds; double dt = Math.Clamp(t - lastFrame, 0, 0.05); lastFrame = t;
        if (mode == GameMode.Playing) UpdateGame(dt);
        Invalidate();
    }
    /// <summary>
    /// Order per frame: drain network messages, move the player, decay timers, smooth the camera,
    /// then either the client's send-and-return path or the host/offline zone, bot, result and
    /// snapshot logic.
    /// </summary>
    private void UpdateGame(double dt)
    {
        elapsed += dt; ProcessNetworkMessages();
        bool forward = pressed.Contains(Keys.W) || pressed.Contains(Keys.Up), backward = pressed.Contains(Keys.S) || pressed.Contains(Keys.Down);
        bool left = pressed.Contains(Keys.A) || pressed.Contains(Keys.Left), right = pressed.Contains(Keys.D) || pressed.Contains(Keys.Right);
        // Each axis is -1, 0 or 1; the vector length normalises diagonals, so W+D gives length √2
        // and each component is scaled by 1/√2, making diagonal speed equal straight speed.
        double input = (forward ? 1 : 0) - (backward ? 1 : 0), strafe = (right ? 1 : 0) - (left ? 1 : 0);
        double length = Math.Sqrt(input * input + strafe * strafe);
        if (length > 0)
        {
            // Six units per second walking, nine while Shift is held, already divided by the input
            // length.
            double speed = (pressed.Contains(Keys.ShiftKey) ? 9 : 6) * dt / length;
            double yaw = playerYaw + cameraYawOffset;
            // Forward is (sin yaw, cos yaw) and right is (cos yaw, −sin yaw), the same basis
            // ProjectPoint uses, so W moves toward the screen centre; at yaw 0, W moves along +Z
            // and D along +X.
            double nextX = playerX + (Math.Cos(yaw) * strafe + Math.Sin(yaw) * input) * speed;
            double nextZ = playerZ + (-Math.Sin(yaw) * strafe + Math.Cos(yaw) * input) * speed;
            // The step is taken only if its end point is clear with a 0.65 radius; a blocked step
            // leaves the player where they were instead of sliding along the wall.
            if (!CollidesWithWall(nextX, nextZ, 0.65)) { playerX = nextX; playerZ = nextZ; }
        }
        // Flash and cooldown values fall linearly at fixed rates: hitFlash at 0.6 per second, so a
        // 0.12 flash fades in 0.2 s; muzzleFlash at 4 per second, so a full flash fades in 0.25 s.
        hitShake = Math.Max(0, hitShake - 28 * dt); hitFlash = Math.Max(0, hitFlash - dt * 0.6);
        shotCooldown = Math.Max(0, shotCooldown - dt); muzzleFlash = Math.Max(0, muzzleFlash - dt * 4);
        buildCooldown = Math.Max(0, buildCooldown - dt);
        // Horizontal cursor offset as a fraction of the width, times 5.8 radians; a cursor at the
        // right edge targets 0.5 × 5.8 = 2.9 radians of extra turn.
        double targetCameraYawOffset = ((mouseAim.X - ClientSize.Width / 2.0) / ClientSize.Width) * 5.8;
        // Exponential smoothing toward the target at a rate of 12 per second; at a 16 ms step
        // about 19% of the gap closes per frame, and Math.Min keeps the factor at 1 or less so it
        // never overshoots.
        cameraYawOffset += (targetCameraYawOffset - cameraYawOffset) * Math.Min(1, dt * 12);
        // A client only reports its own state and checks its own death; the zone, collapse, bots
        // and win check are skipped here because the host drives them and sends the results in its
        // snapshots and "result" messages.
        if (networkGame && !isHost)
        {
            networkSendCooldown -= dt;
            if (networkSendCooldown <= 0)
            {
                networkSendCooldown = 0.05;
                network?.Send(new() { Type = "state", X = playerX, Z = playerZ, Yaw = playerYaw, Health = health, Alive = health > 0 });
            }
            // Finish(false) also sends "result" with Won true to the host, so the host ends its
            // round as the winner.
            if (health <= 0) Finish(false);
            return;
        }
        // Damage applies outside 88% of the radius, not at the drawn boundary ring; with arena 32
        // that is beyond 28.16 units. Outside costs 9 health a second, inside regenerates 0.8 a
        // second up to 100, and the warning toast is re-shown only after the previous toast has
        // expired.
        double distance = Math.Sqrt(playerX * playerX + playerZ * playerZ);
        if (distance > arena * 0.88) { health -= dt * 9; if (elapsed >= toastUntil) ShowToast("RETURN TO THE SAFE ZONE!"); }
        else health = Math.Min(100, health + dt * 0.8);
        collapseIn -= dt;
        if (collapseIn <= 0)
        {
            // Every 30 s the radius steps 32 → 24 → 16 → 8 and then stays at 8 while collapses
            // keep happening.
            arena = Math.Max(8, arena - 8); collapseIn = 30; ShowToast("SAFE ZONE SHRINKING!");
            // Being outside the new edge at the moment of collapse costs a flat 10 health on top
            // of the per-second drain.
            if (Math.Sqrt(playerX * playerX + playerZ * playerZ) > arena * 0.88) { health -= 10; hitFlash = 0.22; }
            // Each collapse kills the first opponent still alive that the new edge leaves outside,
            // including a network opponent on the host. Its Alive flag is then overwritten by that
            // peer's next "state" message.
            Opponent? caughtOpponent = opponents.FirstOrDefault(opponent => opponent.Alive && Math.Sqrt(opponent.X * opponent.X + opponent.Z * opponent.Z) > arena * 0.88);
            if (caughtOpponent is not null) { caughtOpponent.Alive = false; ShowToast("OPPONENT CAUGHT IN THE STORM!"); }
        }
        // Bot behaviour; human proxies are skipped because their positions arrive over the
        // network.
        foreach (var opponent in opponents)
        {
            if (!opponent.Alive || opponent.IsHuman) continue;
            double dx = playerX - opponent.X, dz = playerZ - opponent.Z, dist = Math.Sqrt(dx * dx + dz * dz);
            opponent.StrafeChangeIn -= dt;
            // Each bot picks a new sideways drift between −0.6 and 0.6 units a second, held for
            // 0.8 to 2.3 seconds.
            if (opponent.StrafeChangeIn <= 0) { opponent.Strafe = (random.NextDouble() - 0.5) * 1.2; opponent.StrafeChangeIn = 0.8 + random.NextDouble() * 1.5; }
            // Bots chase only within 42 units; the lower bound keeps the division by dist away
            // from zero when a bot stands on the player.
            if (dist > 0.000001 && dist < 42)
            {
                // Bots close in at 1.25 units a second from far away and slow to 0.45 inside 8
                // units.
                double charge = dist > 8 ? 1.25 : 0.45;
                // (dx, dz)/dist is the unit vector toward the player and (−dz, dx)/dist is
                // perpendicular to it, so charge and strafe combine into one step.
                double nextX = opponent.X + (dx / dist * charge - dz / dist * opponent.Strafe) * dt;
                double nextZ = opponent.Z + (dz / dist * charge + dx / dist * opponent.Strafe) * dt;
                // Same all-or-nothing collision as the player, with a 0.55 radius.
                if (!CollidesWithWall(nextX, nextZ, 0.55)) { opponent.X = nextX; opponent.Z = nextZ; }
            }
            // A bot fires when within 25 units, its 2.3 s cooldown has passed and no wall crosses
            // the segment between bot and player; each shot costs 5 health.
            if (dist < 25 && elapsed >= opponent.NextAttack && !HasCoverBetween(opponent.X, opponent.Z, playerX, playerZ)) { health -= 5; hitShake = 9; hitFlash = 0.12; opponent.NextAttack = elapsed + 2.3; ShowToast("YOU'RE TAKING FIRE!"); }
        }
        // Loss is checked before win, so dying in the same frame as the last opponent counts as a
        // loss; on a host, a network opponent reported dead ends the round as a win.
        if (health <= 0) Finish(false);
        else if (opponents.All(opponent => !opponent.Alive)) Finish(true);
        // Reached only offline or on a host, since the client returned earlier; the host's
        // snapshot adds round time, zone state and the full wall list for the client to copy.
        if (networkGame)
        {
            networkSendCooldown -= dt;
            if (networkSendCooldown <= 0)
            {
                networkSendCooldown = 0.05;
                network?.Send(new()
                {
                    Type = "state", X = playerX, Z = playerZ, Yaw = playerYaw, Health = health, Alive = health > 0,
                    Elapsed = elapsed, Arena = arena, CollapseIn = collapseIn,
                    Walls = [.. walls.Select(wall => new WallSnapshot(wall.X, wall.Z, wall.Yaw))]
                });
            }
        }
    }
    /// <summary>
    /// Starts an offline round: any pending host wait is cancelled and any session closed first,
    /// then one bot is placed 15–20 units ahead of the player's start along +Z with a small
    /// sideways offset.
    /// </summary>
    private void BeginGame()
    {
        hostingCancellation?.Cancel();
        CloseNetwork();
        opponents.Clear(); walls.Clear();
        opponents.Add(new(0, OpponentPaint[0], random.NextDouble() * 3 - 1.5, 15 + random.NextDouble() * 5));
        // CloseNetwork has already cleared networkGame, so BeginRound uses the host-side spawn at
        // the origin facing +Z.
        BeginRound(); networkGame = false; isHost = false; networkOpponent = null; networkStatus = "";
        ShowToast("1V1: BUILD, AIM, SURVIVE!");
    }
    private void BeginNetworkGame(NetworkSession session, bool host)
    {
        // Joining cancels a pending host wait, and a session already running is closed, so one
        // match never replaces another with its socket left open.
        hostingCancellation?.Cancel(); CloseNetwork();
        // The network flags must be set before BeginRound, which reads them to choose the client's
        // spawn.
        network = session; networkGame = true; isHost = host;
        // Each side's initial guess of the peer matches where the peer spawns: a host expects the
        // client at (0, 16), a client expects the host near the origin, until the first state
        // message overwrites it.
        networkOpponent = new(1, Color.FromArgb(62, 226, 218), host ? 0 : random.NextDouble() * 3 - 1.5, host ? 16 : 0)
        { IsHuman = true, Name = host ? "LAN PLAYER" : "HOST" };
        // A zero send cooldown makes the first update send state immediately.
        opponents.Clear(); opponents.Add(networkOpponent); walls.Clear(); BeginRound(); networkSendCooldown = 0; networkStatus = "";
        ShowToast(host ? "LAN MATCH STARTED!" : "CONNECTED TO HOST!");
    }
    /// <summary>
    /// Resets per-round state; the client spawns at (0, 16) facing π, which looks back toward the
    /// host's start at the origin.
    /// </summary>
    private void BeginRound()
    {
        elapsed = playerX = playerZ = playerYaw = cameraYawOffset = hitShake = hitFlash = shotCooldown = muzzleFlash = buildCooldown = 0;
        if (networkGame && !isHost) { playerZ = 16; playerYaw = Math.PI; }
        // The aim is re-centred so the camera starts with no yaw offset, and held keys are dropped
        // so keys pressed in the menu do not move the player.
        mouseAim = new Point(ClientSize.Width / 2, ClientSize.Height / 2); takedowns = 0; arena = 32; collapseIn = 30; health = 100; mode = GameMode.Playing; pressed.Clear();
    }
    /// <summary>
    /// The "result" message carries the peer's outcome, the opposite of ours; notifyPeer is false
    /// when the result came from the peer or from a lost connection, so no reply is sent back.
    /// </summary>
    private void Finish(bool won, bool notifyPeer = true) { mode = won ? GameMode.Won : GameMode.Lost; pressed.Clear(); if (networkGame && notifyPeer) network?.Send(new() { Type = "result", Won = !won }); }
    /// <summary>
    /// Drains every queued message each frame before movement runs, so the frame uses the newest
    /// peer state.
    /// </summary>
    private void ProcessNetworkMessages()
    {
        if (network is null) return;
        while (network.TryRead(out var message))
        {
            if (message is null) continue;
            if (message.Type == "disconnected")
            {
                // The break is required: CloseNetwork sets network to null, and the loop condition
                // would otherwise read from it; the round is lost locally without notifying the
                // peer.
                networkStatus = message.Error ?? "LAN connection closed."; CloseNetwork();
                if (mode == GameMode.Playing) Finish(false, false); ShowToast("LAN CONNECTION LOST"); break;
            }
            // The peer has already decided this side's outcome and sends it as Won.
            if (message.Type == "result") { Finish(message.Won, false); continue; }
            // Each hit from the peer costs 35 health, floored at 0, so three hits from full health
            // end the round; the death is detected by the next health check in UpdateGame.
            if (message.Type == "hit") { health = Math.Max(0, health - 35); hitShake = 9; hitFlash = 0.12; ShowToast("YOU'RE TAKING FIRE!"); continue; }
            // Only the host builds walls. A client's request is placed at the host's last known
            // copy of that client's position, and the new wall reaches the client through the next
            // state snapshot; the host's own cooldown and toasts are left alone.
            if (message.Type == "build" && isHost && networkOpponent is not null) { TryBuildCover(networkOpponent.X, networkOpponent.Z, message.Yaw, false); continue; }
            // Anything other than a state message, or a state message with no proxy to update, is
            // ignored.
            if (message.Type != "state" || networkOpponent is null) continue;
            // The host takes only position, health and alive status from the client, keeping its
            // own clock, zone and walls.
            if (isHost) { networkOpponent.X = message.X; networkOpponent.Z = message.Z; networkOpponent.Health = message.Health; networkOpponent.Alive = message.Alive; }
            else
            {
                networkOpponent.X = message.X; networkOpponent.Z = message.Z; networkOpponent.Health = message.Health; networkOpponent.Alive = message.Alive;
                // Only the host sets Elapsed, so a positive value marks a host snapshot; the
                // client then adopts the host's round time, zone radius, collapse timer and wall
                // list.
                if (message.Elapsed > 0) { elapsed = message.Elapsed; arena = message.Arena; collapseIn = message.CollapseIn; walls.Clear(); walls.AddRange(message.Walls.Select(wall => new BuildWall(wall.X, wall.Z, wall.Yaw))); }
            }
        }
    }
    /// <summary>
    /// Toast expiry is measured in game time, so a toast stops counting down while no round is
    /// running.
    /// </summary>
    private void ShowToast(string message) { toast = message; toastUntil = elapsed + 1.7; }
    /// <summary>
    /// Paint order: world, HUD, weapon and crosshair, then the menu or result overlay, and finally
    /// the red hit tint on top; a 0.12 flash gives alpha 0.12 × 150 = 18.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        DrawScene(g); DrawHud(g); DrawWeapon(g, ClientSize.Width, ClientSize.Height); if (mode != GameMode.Playing) DrawOverlay(g);
        if (hitFlash > 0) { using var brush = new SolidBrush(Color.FromArgb((int)(hitFlash * 150), 211, 38, 28)); g.FillRectangle(brush, ClientRectangle); }
    }
    /// <summary>
    /// The horizon sits at 42% of the window height; the sky gradient overlaps 45 px below it so
    /// the arena backdrop covers the seam.
    /// </summary>
    private void DrawScene(Graphics g)
    {
        int w = ClientSize.Width, h = ClientSize.Height; float horizon = h * 0.42f;
        using (LinearGradientBrush sky = new(new Rectangle(0, 0, w, (int)horizon + 45), Color.FromArgb(35, 185, 218), Color.FromArgb(190, 139, 227), 90)) g.FillRectangle(sky, 0, 0, w, horizon + 45);
        using (LinearGradientBrush plane = new(new Rectangle(0, (int)horizon, w, h - (int)horizon), Color.FromArgb(80, 68, 109), Color.FromArgb(30, 34, 54), 90)) g.FillRectangle(plane, 0, horizon, w, h - horizon);
        DrawArena(g, horizon); DrawWorldEntities(g, horizon);
    }
    /// <summary>
    /// Backdrop bands and posts are drawn in screen space above the horizon and do not move when
    /// the camera turns.
    /// </summary>
    private void DrawArena(Graphics g, float horizon)
    {
        float ringTop = horizon * 0.19f, ringBottom = horizon * 0.91f;
        using var ring = new SolidBrush(Color.FromArgb(54, 48, 77)); g.FillRectangle(ring, 0, ringTop, ClientSize.Width, ringBottom - ringTop);
        Color[] dotColors = [Color.FromArgb(255, 91, 126), Color.FromArgb(255, 196, 67), Color.FromArgb(62, 226, 218), Color.FromArgb(176, 113, 255), Color.FromArgb(240, 239, 218)];
        for (int row = 0; row < 5; row++)
        {
            float bandY = ringTop + row * (ringBottom - ringTop) / 5;
            // The dot pattern is derived from x and row, so it is identical every frame. For
            // example, x = 18 and row = 1 give n = 271 mod 11 = 7, palette entry (7 + 1) mod 5 =
            // 3, and a 9 px drop; dots are spaced max(18, width/48) apart, which is 26 px at 1280
            // wide.
            using (var band = new SolidBrush(row % 2 == 0 ? Color.FromArgb(72, 70, 91) : Color.FromArgb(91, 76, 110))) {g.FillRectangle(band, 0, bandY, ClientSize.Width, Math.Max(3, horizon * 0.085f)); for (int x = 0; x < ClientSize.Width; x += Math.Max(18, ClientSize.Width / 48)) { int n = Math.Abs(x * 13 + row * 37) % 11; using var dot = new SolidBrush(dotColors[(n + row) % dotColors.Length]); g.FillRectangle(dot, x, bandY + 2 + n % 8, Math.Max(2, ClientSize.Width / 140), Math.Max(2, horizon * 0.025f)); }}
        }
        using var bezelShade = new SolidBrush(Color.FromArgb(43, 35, 67)); g.FillRectangle(bezelShade, 0, ringBottom, ClientSize.Width, horizon - ringBottom + 5);
        using var seam = new Pen(Color.FromArgb(69, 230, 219), 3); g.DrawLine(seam, 0, horizon - 2, ClientSize.Width, horizon - 2);
        // The title card is centred and narrows to 34% of the width on small windows.
        float cardCenter = ClientSize.Width * 0.5f; RectangleF dataCard = new(cardCenter - Math.Min(146, ClientSize.Width * 0.17f), horizon * 0.40f, Math.Min(292, ClientSize.Width * 0.34f), Math.Max(30, horizon * 0.21f));
        using var cardFill = new SolidBrush(Color.FromArgb(235, 34, 39, 68)); using var cardSeam = new Pen(Color.FromArgb(255, 62, 226, 218), 2);
        g.FillRectangle(cardFill, dataCard); g.DrawRectangle(cardSeam, dataCard.X, dataCard.Y, dataCard.Width, dataCard.Height);
        DrawText(g, "GUN V1  //  1V1 BUILD BATTLE", Math.Max(12, horizon * 0.075f), FontStyle.Bold, Brushes.White, new PointF(cardCenter, dataCard.Y + 3), true);
        using var gold = new SolidBrush(Color.FromArgb(255, 196, 67));
        DrawText(g, "FIGHT TO SURVIVE", Math.Max(8, horizon * 0.045f), FontStyle.Bold, gold, new PointF(cardCenter, dataCard.Y + horizon * 0.11f), true);
        using var stem = new SolidBrush(Color.FromArgb(62, 226, 218)); using var flower = new SolidBrush(Color.FromArgb(255, 250, 208));
        for (int n = 0; n < 6; n++) { float x = ClientSize.Width * (0.08f + n * 0.17f); g.FillRectangle(stem, x, horizon * 0.16f, 3, horizon * 0.22f); g.FillEllipse(flower, x - 3.5f, horizon * 0.16f - 3.5f, 10, 10); }
        // The ground is drawn after the backdrop and before the world entities, so those entities
        // overlap it.
        DrawGround(g, horizon);
    }
    /// <summary>
    /// Sixteen rings 3.5 units wide (out to 59.5 units), each cut into 32 tiles coloured by the
    /// parity of ring plus segment; a tile with any corner at or behind the near plane is skipped
    /// whole, so tiles next to the player disappear rather than being clipped.
    /// </summary>
    private void DrawGround(Graphics g, float horizon)
    {
        for (int ring = 1; ring <= 16; ring++)
        {
            float r = ring * 3.5f;
            for (int segment = 0; segment < 32; segment++)
            {
                double a1 = segment * Math.PI * 2 / 32, a2 = (segment + 1) * Math.PI * 2 / 32;
                PointF? inner1 = ProjectPoint((float)(Math.Cos(a1) * r), (float)(Math.Sin(a1) * r), 0, horizon);
                PointF? inner2 = ProjectPoint((float)(Math.Cos(a2) * r), (float)(Math.Sin(a2) * r), 0, horizon);
                PointF? outer1 = ProjectPoint((float)(Math.Cos(a1) * (r + 3.5)), (float)(Math.Sin(a1) * (r + 3.5)), 0, horizon);
                PointF? outer2 = ProjectPoint((float)(Math.Cos(a2) * (r + 3.5)), (float)(Math.Sin(a2) * (r + 3.5)), 0, horizon);
                if (inner1 is null || inner2 is null || outer1 is null || outer2 is null) continue;
                Color tile = (ring + segment) % 2 == 0 ? Color.FromArgb(48, 53, 79) : Color.FromArgb(55, 48, 77);
                FillQuad(g, inner1.Value.X, inner1.Value.Y, inner2.Value.X, inner2.Value.Y, outer2.Value.X, outer2.Value.Y, outer1.Value.X, outer1.Value.Y, tile);
            }
        }
        // The boundary ring is drawn at the full arena radius as 48 chords, while zone damage
        // starts at 88% of that radius, inside the ring.
        for (int segment = 0; segment < 48; segment++)
        {
            double a1 = segment * Math.PI * 2 / 48, a2 = (segment + 1) * Math.PI * 2 / 48;
            PointF? p1 = ProjectPoint((float)(Math.Cos(a1) * arena), (float)(Math.Sin(a1) * arena), 0, horizon);
            PointF? p2 = ProjectPoint((float)(Math.Cos(a2) * arena), (float)(Math.Sin(a2) * arena), 0, horizon);
            if (p1 is null || p2 is null) continue;
            using var boundary = new Pen(Color.FromArgb(165, 62, 226, 218), 2); g.DrawLine(boundary, p1.Value, p2.Value);
        }
    }
    /// <summary>
    /// Painter's ordering: a base point's screen Y falls toward the horizon as its distance grows,
    /// so sorting by ascending Y draws far opponents and walls first and lets near ones cover them;
    /// anything behind the near plane is left out.
    /// </summary>
    private void DrawWorldEntities(Graphics g, float horizon)
    {
        var entities = new List<(float Depth, Opponent? opponent, BuildWall? wall)>();
        foreach (var opponent in opponents.Where(opponent => opponent.Alive))
        {
            PointF? projected = ProjectPoint((float)opponent.X, (float)opponent.Z, 0, horizon);
            if (projected is not null) entities.Add((projected.Value.Y, opponent, null));
        }
        foreach (var wall in walls)
        {
            PointF? projected = ProjectPoint((float)wall.X, (float)wall.Z, 0, horizon);
            if (projected is not null) entities.Add((projected.Value.Y, null, wall));
        }
        foreach (var entity in entities.OrderBy(entity => entity.Depth))
        {
            if (entity.opponent is not null) DrawOpponent(g, entity.opponent, horizon);
            else if (entity.wall is not null) DrawBuildWall(g, entity.wall, horizon);
        }
    }
    /// <summary>
    /// Sprite size comes from two sources: height from the projected gap between feet (0) and head
    /// (1.8 units), clamped to 11–130 px; width from distance, scale = 0.62 × width / max(2, d),
    /// clamped to 3–95. At 1280 wide and d = 10, scale is about 79.4 and width is about 22.2 px.
    /// </summary>
    private void DrawOpponent(Graphics g, Opponent opponent, float horizon)
    {
        PointF? feetPoint = ProjectPoint((float)opponent.X, (float)opponent.Z, 0, horizon);
        PointF? headPoint = ProjectPoint((float)opponent.X, (float)opponent.Z, 1.8f, horizon);
        if (feetPoint is null || headPoint is null) return;
        float distance = (float)DistanceToPlayer(opponent), scale = Math.Clamp(ClientSize.Width * 0.62f / Math.Max(2, distance), 3, 95);
        float width = Math.Clamp(scale * 0.28f, 4, 34), height = Math.Clamp(Math.Abs(feetPoint.Value.Y - headPoint.Value.Y), 11, 130);
        // Culled when off the sides, above the horizon or below the window.
        if (feetPoint.Value.X < -width || feetPoint.Value.X > ClientSize.Width + width || feetPoint.Value.Y < horizon || feetPoint.Value.Y > ClientSize.Height) return;
        // The head is sized in units of pixel (31% of width) and centred 82% of the way up the
        // sprite.
        float cx = feetPoint.Value.X, feetY = feetPoint.Value.Y, pixel = Math.Max(2, width * 0.31f), headCenter = feetY - height * 0.82f;
        using var shadow = new SolidBrush(Color.FromArgb(95, 4, 6, 18));
        using var body = new SolidBrush(opponent.Paint);
        using var skin = new SolidBrush(Color.FromArgb(241, 190, 143));
        using var gold = new SolidBrush(Color.FromArgb(255, 196, 67));
        using var teal = new SolidBrush(Color.FromArgb(62, 226, 218));
        using var dark = new SolidBrush(Color.FromArgb(29, 34, 52));
        using var outline = new Pen(Color.FromArgb(28, 29, 47), Math.Max(2, width * 0.22f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.FillEllipse(shadow, cx - width * 0.7f, feetY - width * 0.12f, width * 1.4f, width * 0.45f);
        g.FillEllipse(skin, cx - pixel, headCenter - pixel * 0.85f, pixel * 2, pixel * 1.9f);
        g.FillPie(gold, cx - pixel * 1.15f, headCenter - pixel * 1.15f, pixel * 2.3f, pixel * 1.65f, 180, 180);
        g.FillRectangle(teal, cx - pixel * 0.88f, headCenter - pixel * 0.08f, pixel * 1.76f, Math.Max(1, pixel * 0.2f));
        float torsoTop = feetY - height * 0.61f, torsoWidth = width * 0.9f, torsoHeight = height * 0.38f;
        g.FillRectangle(dark, cx - torsoWidth * 0.6f, torsoTop - torsoHeight * 0.02f, torsoWidth * 1.2f, torsoHeight * 1.06f);
        g.FillRectangle(body, cx - torsoWidth / 2, torsoTop, torsoWidth, torsoHeight);
        g.FillRectangle(teal, cx - torsoWidth * 0.43f, torsoTop + torsoHeight * 0.7f, torsoWidth * 0.86f, Math.Max(1, torsoHeight * 0.1f));
        float shoulderY = torsoTop + torsoHeight * 0.91f;
        g.DrawLine(outline, cx - torsoWidth * 0.22f, shoulderY, cx - torsoWidth * 0.3f, feetY - height * 0.08f);
        g.DrawLine(outline, cx + torsoWidth * 0.22f, shoulderY, cx + torsoWidth * 0.3f, feetY - height * 0.08f);
        g.DrawLine(outline, cx - torsoWidth * 0.3f, feetY - height * 0.08f, cx - torsoWidth * 0.48f, feetY);
        g.DrawLine(outline, cx + torsoWidth * 0.3f, feetY - height * 0.08f, cx + torsoWidth * 0.48f, feetY);
        g.DrawLine(outline, cx - torsoWidth * 0.34f, torsoTop + torsoHeight * 0.12f, cx - torsoWidth * 0.55f, torsoTop + torsoHeight * 0.6f);
        g.DrawLine(outline, cx + torsoWidth * 0.34f, torsoTop + torsoHeight * 0.12f, cx + torsoWidth * 0.53f, torsoTop + torsoHeight * 0.48f);
        using var rifle = new Pen(Color.FromArgb(32, 38, 53), Math.Max(2, width * 0.11f));
        g.DrawLine(rifle, cx + torsoWidth * 0.47f, torsoTop + torsoHeight * 0.51f, cx + torsoWidth * 1.08f, torsoTop + torsoHeight * 0.43f);
        // The name label appears only within 14 units.
        if (DistanceToPlayer(opponent) < 14) DrawText(g, opponent.Name, Math.Clamp(width * 0.55f, 8, 13), FontStyle.Bold, Brushes.White, new PointF(cx, headCenter - pixel * 1.8f), true);
    }
    /// <summary>
    /// A wall is a 5.6 × 0.4 × 3 box. (ax, az) is half its length along the wall and (nx, nz) half
    /// its thickness along the builder's facing direction. The a-corners lie on the +normal face
    /// and the e-corners on the −normal face; only the seven corners needed for the footprint, one
    /// end and the +normal face are projected.
    /// </summary>
    private void DrawBuildWall(Graphics g, BuildWall wall, float horizon)
    {
        const double halfWidth = 2.8, halfThickness = 0.2, height = 3.0;
        double ax = Math.Cos(wall.Yaw) * halfWidth, az = -Math.Sin(wall.Yaw) * halfWidth;
        double nx = Math.Sin(wall.Yaw) * halfThickness, nz = Math.Cos(wall.Yaw) * halfThickness;
        PointF? a0 = ProjectPoint((float)(wall.X - ax + nx), (float)(wall.Z - az + nz), 0, horizon);
        PointF? a1 = ProjectPoint((float)(wall.X + ax + nx), (float)(wall.Z + az + nz), 0, horizon);
        PointF? a2 = ProjectPoint((float)(wall.X + ax + nx), (float)(wall.Z + az + nz), (float)height, horizon);
        PointF? a3 = ProjectPoint((float)(wall.X - ax + nx), (float)(wall.Z - az + nz), (float)height, horizon);
        PointF? e0 = ProjectPoint((float)(wall.X - ax - nx), (float)(wall.Z - az - nz), 0, horizon);
        PointF? e1 = ProjectPoint((float)(wall.X + ax - nx), (float)(wall.Z + az - nz), 0, horizon);
        PointF? e2 = ProjectPoint((float)(wall.X + ax - nx), (float)(wall.Z + az - nz), (float)height, horizon);
        // If any corner falls behind the near plane, the whole wall is skipped.
        if (a0 is null || a1 is null || a2 is null || a3 is null || e0 is null || e1 is null || e2 is null) return;
        FillQuad(g, a0.Value.X, a0.Value.Y, a1.Value.X, a1.Value.Y, e1.Value.X, e1.Value.Y, e0.Value.X, e0.Value.Y, Color.FromArgb(213, 91, 64, 139));
        FillQuad(g, a1.Value.X, a1.Value.Y, a2.Value.X, a2.Value.Y, e2.Value.X, e2.Value.Y, e1.Value.X, e1.Value.Y, Color.FromArgb(230, 72, 53, 117));
        FillQuad(g, a0.Value.X, a0.Value.Y, a1.Value.X, a1.Value.Y, a2.Value.X, a2.Value.Y, a3.Value.X, a3.Value.Y, Color.FromArgb(242, 89, 73, 139));
        using Pen outline = new(Color.FromArgb(255, 62, 226, 218), Math.Max(2f, ClientSize.Width / 650f));
        g.DrawPolygon(outline, [a0.Value, a1.Value, a2.Value, a3.Value]);
        // Five lines from the bottom edge to the top edge at sixths across the face's width form
        // the plank pattern.
        for (int plank = 1; plank < 6; plank++)
        {
            float t = plank / 6f;
            PointF left = new(a0.Value.X + (a1.Value.X - a0.Value.X) * t, a0.Value.Y + (a1.Value.Y - a0.Value.Y) * t);
            PointF right = new(a3.Value.X + (a2.Value.X - a3.Value.X) * t, a3.Value.Y + (a2.Value.Y - a3.Value.Y) * t);
            using var grain = new Pen(Color.FromArgb(150, 39, 38, 73), Math.Max(1, ClientSize.Width / 1100f));
            g.DrawLine(grain, left, right);
        }
    }
    private static void FillQuad(Graphics g, float x1, float y1, float x2, float y2, float x3, float y3, float x4, float y4, Color color)
    { using SolidBrush brush = new(color); g.FillPolygon(brush, new PointF[] { new(x1, y1), new(x2, y2), new(x3, y3), new(x4, y4) }); }
    /// <summary>
    /// Moves a world point into camera space, with forward as the dot product with (sin, cos) and
    /// side with (cos, −sin); points 1.5 units or less ahead return null. The eye height is 1.55
    /// and focal length 0.72 × width. At 1280 × 800 (horizon 336), a ground point 10 units straight
    /// ahead maps to (640, 336 + 921.6 × 1.55 / 10 ≈ 478.8).
    /// </summary>
    private PointF? ProjectPoint(float worldX, float worldZ, float height, float horizon)
    {
        double dx = worldX - playerX, dz = worldZ - playerZ, yaw = playerYaw + cameraYawOffset;
        double forward = dx * Math.Sin(yaw) + dz * Math.Cos(yaw), side = dx * Math.Cos(yaw) - dz * Math.Sin(yaw);
        if (forward <= 1.5) return null;
        float focal = ClientSize.Width * 0.72f; float screenX = ClientSize.Width * 0.5f + (float)(side * focal / forward);
        float screenY = horizon + focal * (1.55f - height) / (float)forward;
        return new(screenX, screenY);
    }
    /// <summary>
    /// Distance on the ground plane, ignoring height.
    /// </summary>
    private double DistanceToPlayer(Opponent opponent) { double dx = opponent.X - playerX, dz = opponent.Z - playerZ; return Math.Sqrt(dx * dx + dz * dz); }
    /// <summary>
    /// Rotates the point into the wall's axes and tests it against the wall rectangle grown by
    /// radius on every side; the collision half-thickness of 0.35 is larger than the 0.2 used for
    /// drawing. With a wall at the origin, yaw 0 and radius 0.65, the point (0, 0.9) has an
    /// across-wall value of 0.9 &lt; 1.0 and collides.
    /// </summary>
    private bool CollidesWithWall(double x, double z, double radius)
    {
        const double wallHalfWidth = 2.8;
        const double wallHalfThickness = 0.35;
        foreach (BuildWall wall in walls)
        {
            double dx = x - wall.X, dz = z - wall.Z;
            double onWall = dx * Math.Cos(wall.Yaw) - dz * Math.Sin(wall.Yaw);
            double acrossWall = dx * Math.Sin(wall.Yaw) + dz * Math.Cos(wall.Yaw);
            if (Math.Abs(onWall) < wallHalfWidth + radius && Math.Abs(acrossWall) < wallHalfThickness + radius) return true;
        }
        return false;
    }
    /// <summary>
    /// Treats each wall as an infinitely thin, unlimited-height segment. Signed distances of both
    /// ends from the wall's plane give the fraction where the line crosses it (from 3 and to −1
    /// gives 3/4 = 0.75), and cover counts only if that crossing lies within the wall's half-length
    /// of its centre.
    /// </summary>
    private bool HasCoverBetween(double fromX, double fromZ, double toX, double toZ)
    {
        const double wallHalfWidth = 2.8;
        foreach (BuildWall wall in walls)
        {
            double normalX = Math.Sin(wall.Yaw), normalZ = Math.Cos(wall.Yaw);
            double fromDistance = (fromX - wall.X) * normalX + (fromZ - wall.Z) * normalZ;
            double toDistance = (toX - wall.X) * normalX + (toZ - wall.Z) * normalZ;
            double crossing = fromDistance - toDistance;
            // A path parallel to the wall's plane never crosses it and is skipped.
            if (Math.Abs(crossing) < 0.000000001) continue;
            double amount = fromDistance / crossing;
            if (amount < 0 || amount > 1) continue;
            double crossX = fromX + (toX - fromX) * amount, crossZ = fromZ + (toZ - fromZ) * amount;
            double alongWall = (crossX - wall.X) * Math.Cos(wall.Yaw) - (crossZ - wall.Z) * Math.Sin(wall.Yaw);
            if (Math.Abs(alongWall) <= wallHalfWidth) return true;
        }
        return false;
    }
    /// <summary>
    /// A client cannot place walls itself; it sends the view yaw and starts its own cooldown, and
    /// the wall appears once a host snapshot includes it.
    /// </summary>
    private void BuildCover()
    {
        if (mode != GameMode.Playing || buildCooldown > 0) return;
        if (networkGame && !isHost) { network?.Send(new() { Type = "build", Yaw = playerYaw + cameraYawOffset }); buildCooldown = 0.35; return; }
        TryBuildCover(playerX, playerZ, playerYaw + cameraYawOffset);
    }
    /// <summary>
    /// Places a wall 5.5 units ahead along yaw, facing that direction; from the origin at yaw 0 it
    /// lands at (0, 5.5). The wall is refused once five exist (shared by both players in LAN play),
    /// when its centre would lie beyond arena − 1 from the origin, or when it is within 5.5 units
    /// of another wall's centre. own = false suppresses toasts and cooldown for builds requested by
    /// the peer.
    /// </summary>
    private void TryBuildCover(double x, double z, double yaw, bool own = true)
    {
        if (walls.Count >= 5) { if (own) ShowToast("NO MORE BUILD MATERIALS!"); return; }
        x += Math.Sin(yaw) * 5.5; z += Math.Cos(yaw) * 5.5;
        if (Math.Sqrt(x * x + z * z) > arena - 1 || walls.Any(wall => Math.Sqrt(Math.Pow(wall.X - x, 2) + Math.Pow(wall.Z - z, 2)) < 5.5)) { if (own) ShowToast("FIND ROOM TO BUILD!"); return; }
        walls.Add(new(x, z, yaw)); if (own && mode == GameMode.Playing) buildCooldown = 0.35; if (own) ShowToast("COVER BUILT! YOU'RE SAFE BEHIND IT.");
    }
    /// <summary>
    /// The weapon is drawn in a local frame anchored near the bottom-right corner, tilted by −10°
    /// minus 7° per radian of camera offset; the saved graphics state is restored so later drawing
    /// is unaffected.
    /// </summary>
    private void DrawWeapon(Graphics g, float w, float h)
    {
        float cx = w * 0.84f, cy = h * 0.90f;
        GraphicsState state = g.Save(); g.TranslateTransform(cx, cy); g.RotateTransform((float)(-10 - cameraYawOffset * 7));
        using SolidBrush stock = new(Color.FromArgb(62, 184, 173)), wood = new(Color.FromArgb(215, 171, 126)), dark = new(Color.FromArgb(35, 40, 54));
        using SolidBrush steel = new(Color.FromArgb(65, 77, 95)), gold = new(Color.FromArgb(255, 196, 67)), highlight = new(Color.FromArgb(24, 28, 37));
        using SolidBrush accent = new(Color.FromArgb(11, 13, 19));
        using Pen outline = new(Color.FromArgb(18, 19, 28), 3);
        g.FillPolygon(stock, [new(-15, 34), new(35, 23), new(52, 50), new(7, 68), new(-24, 55)]);
        g.FillPolygon(wood, [new(4, 22), new(31, 9), new(48, 18), new(35, 37), new(10, 39)]);
        PointF[] gripPath = [new(-42, -7), new(10, -12), new(17, 3), new(10, 16), new(-38, 13)];
        g.FillPolygon(dark, gripPath); g.DrawPolygon(outline, gripPath);
        g.FillRectangle(highlight, 38, -12, 91, 12); g.FillRectangle(steel, 44, -15, 62, 4);
        g.FillRectangle(accent, 119, -15, 15, 18);
        PointF[] barrelPath = [new(3, -13), new(25, -24), new(79, -19), new(99, -7), new(95, 16), new(75, 23), new(21, 17), new(6, 8)];
        g.FillPolygon(dark, barrelPath); g.DrawPolygon(outline, barrelPath); g.FillPolygon(steel, [new(23, -22), new(68, -19), new(78, -13), new(24, -12)]); g.FillRectangle(gold, 38, 5, 28, 5);
        g.FillPolygon(dark, [new(24, 14), new(48, 17), new(46, 48), new(34, 52), new(23, 28)]);
        g.DrawLine(outline, 29, 21, 43, 42); g.FillRectangle(steel, 49, -32, 24, 9); g.FillRectangle(gold, 54, -36, 14, 4);
        // Flash opacity scales with muzzleFlash, fading out over the quarter second after a shot.
        if (muzzleFlash > 0) { using SolidBrush flash = new(Color.FromArgb((int)(220 * muzzleFlash), 255, 222, 90)); g.FillEllipse(flash, 126, -19, 34, 28); using SolidBrush inner = new(Color.FromArgb((int)(240 * muzzleFlash), 255, 250, 208)); g.FillEllipse(inner, 129, -13, 18, 16); }
        g.Restore(state);
        if (mode == GameMode.Playing)
        {
            // Horizontal aim turns the camera, so the crosshair stays centred in X and follows 55%
            // of the cursor's vertical offset; ShootAt uses the same formula, so the two must stay
            // in step.
            float crosshairX = ClientSize.Width * 0.5f;
            float crosshairY = ClientSize.Height * 0.5f + (mouseAim.Y - ClientSize.Height * 0.5f) * 0.55f;
            using Pen white = new(Color.FromArgb(230, 236, 250, 244), 2);
            using Pen teal = new(Color.FromArgb(230, 62, 226, 218), 1);
            g.DrawEllipse(white, crosshairX - 9, crosshairY - 9, 18, 18);
            g.DrawEllipse(teal, crosshairX - 3, crosshairY - 3, 6, 6);
            g.DrawLine(white, crosshairX - 15, crosshairY, crosshairX - 11, crosshairY);
            g.DrawLine(white, crosshairX + 11, crosshairY, crosshairX + 15, crosshairY);
            g.DrawLine(white, crosshairX, crosshairY - 15, crosshairX, crosshairY - 11);
            g.DrawLine(white, crosshairX, crosshairY + 11, crosshairX, crosshairY + 15);
        }
    }
    private void DrawHud(Graphics g)
    {
        int w = ClientSize.Width, h = ClientSize.Height; using var panel = new SolidBrush(Color.FromArgb(205, 17, 19, 15)); using var white = new SolidBrush(Color.FromArgb(244, 241, 232)); using var muted = new SolidBrush(Color.FromArgb(165, 166, 156)); using var gold = new SolidBrush(Color.FromArgb(255, 196, 67)); using var border = new Pen(Color.FromArgb(55, 255, 255, 255));
        g.FillRectangle(panel, 0, 0, w, 65);
        using var mark = new SolidBrush(Color.FromArgb(34, 39, 68)); using var tealBorder = new Pen(Color.FromArgb(62, 226, 218));
        Rectangle logo = new(26, 13, 38, 38); g.FillRectangle(mark, logo); g.DrawRectangle(tealBorder, logo);
        DrawText(g, "G1", 15, FontStyle.Bold, gold, new PointF(logo.X + logo.Width / 2, logo.Y + logo.Height / 2), true);
        DrawText(g, "GUNV1", 14, FontStyle.Bold, white, new PointF(76, 17));
        DrawText(g, "LAST FIGHTER STANDING", 9, FontStyle.Bold, muted, new PointF(76, 39));
        // The stat strip is at most 330 px wide and shrinks to leave 260 px for the logo on narrow
        // windows.
        int stripWidth = Math.Min(330, w - 260); Rectangle strip = new(w - stripWidth - 26, 10, stripWidth, 48); g.FillRectangle(panel, strip); g.DrawRectangle(border, strip);
        int alive = opponents.Count(opponent => opponent.Alive);
        DrawStat(g, "OPPONENTS", alive.ToString("00"), strip.X + stripWidth * 0.18f, muted, white);
        DrawStat(g, "ELIMINATIONS", takedowns.ToString("00"), strip.X + stripWidth * 0.52f, muted, gold);
        DrawStat(g, "TIME", FormatTime(elapsed), strip.X + stripWidth * 0.84f, muted, white);
        int panelX = 25, panelY = 89; using var hud = new SolidBrush(Color.FromArgb(205, 16, 18, 15)); using var hudLine = new SolidBrush(Color.FromArgb(55, 255, 255, 255));
        g.FillRectangle(hud, panelX, panelY, 190, 132); using var mint = new Pen(Color.FromArgb(62, 226, 218), 2); g.DrawLine(mint, panelX, panelY, panelX, panelY + 132);
        DrawText(g, "PLAYER HEALTH", 9, FontStyle.Bold, muted, new PointF(panelX + 12, panelY + 10));
        DrawText(g, "HEALTH", 9, FontStyle.Bold, muted, new PointF(panelX + 12, panelY + 35));
        DrawText(g, $"{(int)Math.Max(0, Math.Ceiling(health))}%", 13, FontStyle.Bold, white, new PointF(panelX + 160, panelY + 32), rightAligned: true);
        // The bar fills 166 × health/100 px, clamped so overdraw or negative health cannot exceed
        // or reverse it.
        g.FillRectangle(hudLine, panelX + 12, panelY + 56, 166, 5); using var healthBar = new LinearGradientBrush(new Rectangle(panelX + 12, panelY + 56, 166, 5), Color.FromArgb(255, 91, 126), Color.FromArgb(62, 226, 218), 0f); g.FillRectangle(healthBar, panelX + 12, panelY + 56, (int)(166 * Math.Clamp(health / 100, 0, 1)), 5);
        DrawText(g, "SAFE ZONE", 9, FontStyle.Regular, muted, new PointF(panelX + 12, panelY + 74));
        // Shown relative to 38 rather than the starting 32, so a full zone reads ceiling(84.2) =
        // 85% and the 8-unit minimum reads 22%.
        DrawText(g, $"{(int)Math.Ceiling(arena / 38 * 100)}%", 10, FontStyle.Bold, white, new PointF(panelX + 178, panelY + 72), rightAligned: true);
        DrawText(g, "NEXT COLLAPSE", 9, FontStyle.Regular, muted, new PointF(panelX + 12, panelY + 91));
        // The countdown turns gold in the last 8 seconds.
        DrawText(g, $"{(int)Math.Ceiling(collapseIn)}s", 10, FontStyle.Bold, collapseIn <= 8 ? gold : white, new PointF(panelX + 178, panelY + 89), rightAligned: true);
        DrawText(g, "BUILD WALL  Q", 9, FontStyle.Bold, muted, new PointF(panelX + 12, panelY + 111));
        DrawText(g, $"{Math.Max(0, 5 - walls.Count)} LEFT", 10, FontStyle.Bold, gold, new PointF(panelX + 178, panelY + 109), rightAligned: true);
        // The toast font scales with the smaller window dimension but never drops below 17 px.
        if (toast.Length > 0 && elapsed < toastUntil && mode == GameMode.Playing) DrawText(g, toast, Math.Max(17, Math.Min(w, h) * 0.035f), FontStyle.Bold, white, new PointF(w / 2f, h * 0.29f), true);
        int hintY = h - 34; DrawText(g, "WASD MOVE   SHIFT SPRINT   MOUSE FIRE   Q BUILD COVER", 9, FontStyle.Bold, muted, new PointF(25, hintY));
        using var ready = new SolidBrush(Color.FromArgb(62, 226, 218)); g.FillEllipse(ready, w - 211, hintY + 2, 7, 7); DrawText(g, "ARENA COMBAT", 9, FontStyle.Bold, muted, new PointF(w - 196, hintY));
    }
    private void DrawOverlay(Graphics g)
    {
        using SolidBrush dim = new(Color.FromArgb(190, 8, 10, 8)); g.FillRectangle(dim, ClientRectangle);
        // The menu card is taller, at 520 px, to fit three buttons; the result card is 350 px.
        int cw = Math.Min(470, ClientSize.Width - 40), ch = mode == GameMode.Menu ? 520 : 350; int x = (ClientSize.Width - cw) / 2, y = (ClientSize.Height - ch) / 2;
        Rectangle card = new(x, y, cw, ch); using SolidBrush panel = new(Color.FromArgb(250, 25, 28, 23)); using var border = new Pen(Color.FromArgb(70, 255, 255, 255)); using var accent = new Pen(Color.FromArgb(62, 226, 218), 3);
        g.FillRectangle(panel, card); g.DrawRectangle(border, card); g.DrawLine(accent, x, y + 1, x + cw, y + 1);
        using var gold = new SolidBrush(Color.FromArgb(255, 196, 67)); using var teal = new SolidBrush(Color.FromArgb(62, 226, 218)); using var buttonText = new SolidBrush(Color.FromArgb(23, 18, 15));
        DrawText(g, mode == GameMode.Menu ? "OFFLINE OR LOCAL NETWORK" : mode == GameMode.Won ? "ARENA CHAMPION" : "ELIMINATED", 10, FontStyle.Bold, gold, new PointF(x + 32, y + 30));
        string title = mode == GameMode.Menu ? "GUN" : mode == GameMode.Won ? "LAST" : "GAME"; string subtitle = mode == GameMode.Menu ? "V1" : mode == GameMode.Won ? "FIGHTER" : "OVER";
        DrawText(g, title, 53, FontStyle.Bold, Brushes.WhiteSmoke, new PointF(x + 30, y + 55)); DrawText(g, subtitle, 53, FontStyle.Bold, teal, new PointF(x + 30, y + 104));
        string body = mode == GameMode.Menu ? "Play offline against a bot, host a match for someone on your network, or join a host using their LAN IP address." : mode == GameMode.Won ? $"You won the 1v1! Opponent eliminated in {FormatTime(elapsed)}." : $"You lost the 1v1 after {FormatTime(elapsed)}. Build cover and try again.";
        DrawWrappedText(g, body, new RectangleF(x + 32, y + 173, cw - 64, 56), 12, Color.FromArgb(193, 193, 182));
        if (mode != GameMode.Menu && networkStatus.Length > 0) DrawWrappedText(g, networkStatus, new RectangleF(x + 32, y + 232, cw - 64, 34), 10, Color.FromArgb(255, 196, 67));
        if (mode == GameMode.Menu)
        {
            DrawText(g, "MOVE", 10, FontStyle.Bold, Brushes.WhiteSmoke, new PointF(x + 32, y + 242));
            DrawWrappedText(g, "WASD or arrows to move. Hold Shift to run.", new RectangleF(x + 32, y + 260, cw / 2f - 36, 39), 10, Color.FromArgb(165, 166, 156));
            DrawText(g, "FIGHT", 10, FontStyle.Bold, Brushes.WhiteSmoke, new PointF(x + cw / 2f, y + 242));
            DrawWrappedText(g, "Mouse to aim. Click to shoot. Press Q to build a wall.", new RectangleF(x + cw / 2f, y + 260, cw / 2f - 36, 39), 10, Color.FromArgb(165, 166, 156));
            if (networkStatus.Length > 0) DrawWrappedText(g, networkStatus, new RectangleF(x + 32, y + 307, cw - 64, 34), 10, Color.FromArgb(255, 196, 67));
            startButton = new(x + 32, y + 350, cw - 64, 38);
            hostButton = new(x + 32, y + 396, cw - 64, 38);
            joinButton = new(x + 32, y + 442, cw - 64, 38);
            DrawMenuButton(g, startButton, "PLAY OFFLINE  -  VS BOTS", buttonText);
            // The host button doubles as a cancel control while a host wait is pending.
            DrawMenuButton(g, hostButton, hostingCancellation is null ? "HOST LAN MATCH" : "CANCEL HOSTING", buttonText);
            DrawMenuButton(g, joinButton, "JOIN LAN MATCH", buttonText);
            return;
        }
        // On the result screen, startButton is repositioned as the play-again button, so the same
        // click test restarts an offline round.
        startButton = new(x + 32, y + ch - 67, cw - 64, 43);
        using SolidBrush primary = new(Color.FromArgb(62, 226, 218)); g.FillRectangle(primary, startButton);
        DrawText(g, "PLAY AGAIN", 11, FontStyle.Bold, buttonText, new PointF(startButton.X + startButton.Width / 2f, startButton.Y + 12), true);
    }
    private static void DrawMenuButton(Graphics g, Rectangle bounds, string text, Brush textBrush)
    {
        using SolidBrush primary = new(Color.FromArgb(62, 226, 218));
        g.FillRectangle(primary, bounds);
        DrawText(g, text, 11, FontStyle.Bold, textBrush, new PointF(bounds.X + bounds.Width / 2f, bounds.Y + 10), true);
    }
    private static void DrawStat(Graphics g, string label, string value, float x, Brush labelBrush, Brush valueBrush)
    {
        DrawText(g, label, 8, FontStyle.Bold, labelBrush, new PointF(x, 15), true); DrawText(g, value, 16, FontStyle.Bold, valueBrush, new PointF(x, 31), true);
    }
    /// <summary>
    /// A font and format are created and disposed per call; sizes below 7 px are raised to 7, text
    /// never wraps, and the point is the top-left, top-centre or top-right anchor depending on the
    /// flags.
    /// </summary>
    private static void DrawText(Graphics g, string text, float size, FontStyle style, Brush brush, PointF point, bool centered = false, bool rightAligned = false)
    {
        using Font font = new("Segoe UI", Math.Max(7, size), style, GraphicsUnit.Pixel);
        using StringFormat format = new()
        {
            Alignment = centered ? StringAlignment.Center : rightAligned ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = StringAlignment.Near,
            FormatFlags = StringFormatFlags.NoWrap
        };
        g.DrawString(text, font, brush, point, format);
    }
    /// <summary>
    /// Wraps within the given rectangle and trims at a word boundary if the text overflows it.
    /// </summary>
    private static void DrawWrappedText(Graphics g, string text, RectangleF bounds, float size, Color color)
    {
        using Font font = new("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Pixel); using SolidBrush brush = new(color);
        using StringFormat wrap = new() { Trimming = StringTrimming.Word };
        g.DrawString(text, font, brush, bounds, wrap);
    }
    /// <summary>
    /// Whole seconds as minutes and seconds; 125.7 s becomes 125 and shows as 02:05.
    /// </summary>
    private static string FormatTime(double seconds) { int t = (int)Math.Floor(seconds); return $"{t / 60:00}:{t % 60:00}"; }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Add returns false for auto-repeat key-downs of an already-held key, which the Q check
        // uses to build only once per press.
        base.OnKeyDown(e); var added = pressed.Add(e.KeyCode);
        // Enter starts an offline round from the menu or a result screen, but not while a host
        // wait is pending.
        if (e.KeyCode == Keys.Enter && mode != GameMode.Playing && hostingCancellation is null) BeginGame();
        if (e.KeyCode == Keys.Q && added && mode == GameMode.Playing) BuildCover();
        // These keys are marked as handled so no key press is generated for them.
        if (e.KeyCode is Keys.Space or Keys.Left or Keys.Right or Keys.Up or Keys.Down) e.SuppressKeyPress = true;
    }
    protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); pressed.Remove(e.KeyCode); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // The aim is updated on the click itself, so the crosshair height used by the shot matches
        // the click point.
        mouseAim = e.Location;
        if (mode == GameMode.Playing)
            ShootAt(e.Location);
        else if (mode == GameMode.Menu)
        {
            if (startButton.Contains(e.Location)) BeginGame();
            else if (hostButton.Contains(e.Location))
            {
                // Clicking while hosting cancels the wait; the pending HostLanGame call then
                // handles the cancellation.
                if (hostingCancellation is not null) hostingCancellation.Cancel(); else HostLanGame();
            }
            else if (joinButton.Contains(e.Location))
            {
                string? address = PromptForHostAddress();
                if (!string.IsNullOrWhiteSpace(address)) JoinLanGame(address.Trim());
            }
        }
        else if (startButton.Contains(e.Location)) BeginGame();
    }
    /// <summary>
    /// Runs on the UI thread and resumes there after the await, so it can update form state
    /// directly. It listens on port 27960 and shows this machine's LAN address for the peer to
    /// enter.
    /// </summary>
    private async void HostLanGame()
    {
        hostingCancellation = new CancellationTokenSource();
        string address = GetLanAddress();
        networkStatus = $"Waiting for a player at {address}:27960. Share this address."; Invalidate();
        try
        {
            NetworkSession session = await NetworkSession.HostAsync(27960, hostingCancellation.Token);
            // The token source is cleared before BeginNetworkGame, so that method's Cancel call
            // finds nothing to cancel.
            hostingCancellation.Dispose(); hostingCancellation = null;
            BeginNetworkGame(session, true);
        }
        catch (OperationCanceledException)
        {
            hostingCancellation?.Dispose(); hostingCancellation = null;
            // The status text is changed only in the menu, so a wait cancelled by starting an
            // offline round does not write a message into that round's overlay.
            if (mode == GameMode.Menu) networkStatus = "LAN hosting cancelled.";
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            hostingCancellation?.Dispose(); hostingCancellation = null;
            networkStatus = $"Could not host: {ex.Message}";
        }
        Invalidate();
    }
    /// <summary>
    /// Only IPv4 literals are accepted. The connection attempt is cancelled after 8 seconds, and
    /// that cancellation is reported as a timeout.
    /// </summary>
    private async void JoinLanGame(string address)
    {
        if (!IPAddress.TryParse(address, out IPAddress? hostAddress) || hostAddress.AddressFamily != AddressFamily.InterNetwork)
        { networkStatus = "Enter a valid IPv4 address, such as 192.168.1.25."; Invalidate(); return; }

        networkStatus = $"Connecting to {address}:27960..."; Invalidate();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(8));
        try
        {
            NetworkSession session = await NetworkSession.JoinAsync(address, 27960, timeout.Token);
            BeginNetworkGame(session, false);
        }
        catch (OperationCanceledException)
        {
            networkStatus = "Connection timed out. Check the IP and Windows Firewall.";
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            networkStatus = $"Could not connect: {ex.Message}";
        }
        Invalidate();
    }
    /// <summary>
    /// Modal dialog prefilled with this machine's LAN address; it returns the text only when
    /// Connect or Enter closes it with OK, and null if it is closed any other way.
    /// </summary>
    private string? PromptForHostAddress()
    {
        using Form dialog = new() { Text = "Join LAN Match", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new(360, 132), MinimizeBox = false, MaximizeBox = false };
        Label label = new() { Text = "Enter the host PC's IPv4 address:", AutoSize = true, Location = new(14, 14) };
        TextBox input = new() { Text = GetLanAddress(), Location = new(14, 42), Width = 330 };
        Button connect = new() { Text = "Connect", DialogResult = DialogResult.OK, Location = new(250, 82), Width = 94 };
        dialog.Controls.AddRange([label, input, connect]); dialog.AcceptButton = connect;
        return dialog.ShowDialog(this) == DialogResult.OK ? input.Text : null;
    }
    private static string GetLanAddress()
    {
        IPAddress? candidate = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(candidate =>
            candidate.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(candidate));
        return candidate?.ToString() ?? "127.0.0.1";
    }
    /// <summary>
    /// Also clears networkGame and the proxy reference, so later frames treat the game as offline.
    /// </summary>
    private void CloseNetwork() { network?.Dispose(); network = null; networkGame = false; networkOpponent = null; }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        mouseAim = e.Location;
    }
    /// <summary>
    /// Limited to one shot every 0.24 s, about four a second. The target is the living opponent
    /// whose chest point (1.05 units up) projects nearest the crosshair, within a radius of 0.48 ×
    /// width / distance clamped to 12–72 px, about 61 px at 1280 wide and 10 units away; opponents
    /// behind cover are skipped.
    /// </summary>
    private void ShootAt(Point aim)
    {
        if (mode != GameMode.Playing || shotCooldown > 0) return;
        shotCooldown = 0.24; muzzleFlash = 1;
        Opponent? best = null; double bestDistance = double.MaxValue;
        float horizon = ClientSize.Height * 0.42f;
        float crosshairX = ClientSize.Width * 0.5f, crosshairY = ClientSize.Height * 0.5f + (aim.Y - ClientSize.Height * 0.5f) * 0.55f;
        foreach (Opponent opponent in opponents)
        {
            if (!opponent.Alive) continue;
            PointF? projected = ProjectPoint((float)opponent.X, (float)opponent.Z, 1.05f, horizon);
            if (projected is null) continue;
            if (HasCoverBetween(playerX, playerZ, opponent.X, opponent.Z)) continue;
            double dx = crosshairX - projected.Value.X, dy = crosshairY - projected.Value.Y, pixelDistance = dx * dx + dy * dy;
            // ProjectPoint has already rejected anything 1.5 units or less ahead, so the distance
            // here is above 1.5.
            double hitRadius = Math.Clamp(ClientSize.Width * 0.48 / DistanceToPlayer(opponent), 12, 72);
            if (pixelDistance > hitRadius * hitRadius) continue;
            if (pixelDistance < bestDistance) { bestDistance = pixelDistance; best = opponent; }
        }
        // A hit on a bot kills it outright, while a hit on a human sends "hit" and the peer
        // subtracts 35 health itself.
        if (best is null) ShowToast("MISSED SHOT");
        else if (best.IsHuman) { network?.Send(new() { Type = "hit" }); ShowToast("HIT!"); }
        else { best.Alive = false; takedowns++; ShowToast("OPPONENT ELIMINATED!"); if (opponents.All(opponent => !opponent.Alive)) Finish(true); }
    }
    /// <summary>
    /// Key-up events are not received while another window has focus, so held keys are dropped to
    /// stop the player moving on.
    /// </summary>
    protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); pressed.Clear(); }
    /// <summary>
    /// Cancels any pending host wait, closes the session and stops the frame timer before the
    /// form's own disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            hostingCancellation?.Cancel();
            hostingCancellation?.Dispose();
            CloseNetwork();
            frameTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
