// The start: does Everest's part (registers the module; the mod's content lies beside its DLL),
// loads a room holding each of the mod's entities, runs frames and the player's actions, and
// prints what each job did.
using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ScuffedHelper;
using Microsoft.Xna.Framework;
using Monocle;
using ScuffedHelperCode;

// Builds an EntityData whose name carries the "ScuffedHelper/" prefix, which is the key
// orig_LoadLevel looks up in Everest.EntityTypes; ID stays 0 for every entity, and a repeated key
// in values makes ToDictionary throw.
static EntityData Data(string name, float x, float y, int width = 0, int height = 0, params (string Key, object Value)[] values) =>
    new EntityData { Name = "ScuffedHelper/" + name, Position = new Vector2(x, y), Width = width, Height = height, Values = values.ToDictionary(v => v.Key, v => v.Value) };

// Each frame updates and then renders the whole level, so timers that count Engine.DeltaTime in
// Update, such as the dead body's, advance by one step per frame.
static void Frames(Level level, int count)
{
    for (int i = 0; i < count; i++)
    {
        level.Update();
        level.Render();
    }
}

// Must come before LoadLevel: Register fills Everest.EntityTypes from the [CustomEntity]
// attributes and runs the module's Load, so any hook Load adds is already in the LoadLevel chain.
Everest.Register(new ScuffedHelperModule());
Level level = new Level();
Engine.Scene = level;
LevelData room = level.Session.LevelData;
// orig_LoadLevel places the new player here, after it has built every entity in the list.
room.Spawn = new Vector2(40, 100);
room.Entities.AddRange(new[]
{
    Data("SetWaterDashesEntity", 0, 0, values: new[] { ("waterDashes", (object)3), ("isEnabled", true), ("waterDashHairColour", "#00FFAA") }),
    Data("WaterBerry", 80, 40),
    Data("MovableRespawn", 200, 64),
    Data("PushPuzzleBlock", 300, 40, 16, 16, ("index", 1)),
    Data("PushPuzzleBlock", 316, 40, 16, 16, ("index", 1)),
    Data("FourSurfaceWater", 500, 0, 64, 48, ("hasTop", true), ("hasBottom", true), ("hasLeft", true), ("hasRight", true),
        ("fillColour", "#00306080"), ("topSurfaceColour", "ffffff"), ("leftRayColours", "ff0000,00ff00"), ("leftRaysDensity", 0.5f),
        ("topRaysLengthLow", 4), ("topRaysLengthHigh", 6)),
});
// Three pairs at x 600, 616 and 632: chance 1 on the row at y 100, chance 1000000 on the row at y
// 120.
for (int i = 0; i < 3; i++)
{
    room.Entities.Add(Data("RandomSpinner", 600 + i * 16, 100, values: new[] { ("chance", (object)1) }));
    room.Entities.Add(Data("RandomSpinner", 600 + i * 16, 120, values: new[] { ("chance", (object)1000000) }));
}

Console.WriteLine("== Job 1: mod load");
// Read before loading so that the printed pair shows whether the load changed the stamp.
DateTime before = ScuffedHelperModule.LastLoadTime;
level.LoadLevel(Player.IntroTypes.None, isFromLoader: true);
Console.WriteLine($"module registered and loaded; level load stamped LastLoadTime: {before:HH:mm:ss.fff} -> {ScuffedHelperModule.LastLoadTime:HH:mm:ss.fff}");
// Found through the Tracker because Player is [Tracked] and orig_LoadLevel ends with UpdateLists.
Player player = level.Tracker.GetEntity<Player>();

Console.WriteLine("== Job 7: random spinners");
int built = level.Tracker.GetEntities<RandomSpinner>().Count;
// Applies the adds and removals queued since the load, so the second count gives the spinners that
// stay and the first gives all that were built.
level.UpdateLists();
Console.WriteLine($"{built} spinners built (3 with chance 1, 3 with chance 1000000); after the load {level.Tracker.GetEntities<RandomSpinner>().Count} stay");

Console.WriteLine("== Job 3: water berry");
// A plain strawberry next to the water berry for comparison; its Added takes the "strawberry"
// sprite from GFX.SpriteBank.
Strawberry plain = new Strawberry(new EntityData { Position = new Vector2(120, 40) }, Vector2.Zero, new EntityID("a", 99));
level.Add(plain);
level.UpdateLists();
WaterBerry berry = level.Tracker.GetEntity<WaterBerry>();
Console.WriteLine($"water berry sprite: {berry.Components.Get<Sprite>().Path}; plain strawberry sprite: {plain.Components.Get<Sprite>().Path}");
Console.WriteLine($"strawberries tracked: {level.Tracker.GetEntities<Strawberry>().Count}");
Frames(level, 11);
Console.WriteLine($"11 frames: {level.ParticlesFG.Emitted.Count} rising particles (frames 1, 6, 11), direction {level.ParticlesFG.Emitted[0].Direction:0.00}");

Console.WriteLine("== Job 2: water dashes");
// Moving the player's 8 by 11 hitbox 9 pixels up from the spawn at (40, 100) gives x 36..44, y
// 80..91, which lies in this 80 by 60 pool from (0, 60).
Water pool = new Water(new Vector2(0, 60), true, false, 80, 60);
level.Add(pool);
level.UpdateLists();
Console.WriteLine($"before the swim check: dashes {player.Dashes}, water dash {SetWaterDashesEntity.isWaterDash}");
player.SwimUnderwaterCheck();
Console.WriteLine($"under water: dashes {player.Dashes}, water dash {SetWaterDashesEntity.isWaterDash}, touched water {SetWaterDashesEntity.hasTouchedWater}");
player.Render();
Console.WriteLine($"hair colour while water dashing: {player.Hair.Color}");
int emitted = level.ParticlesFG.Emitted.Count;
// The stub body only returns StDash, so any change in the particle count comes from a hook.
player.DashUpdate();
Console.WriteLine($"one dash update emits {level.ParticlesFG.Emitted.Count - emitted} light-blue particles");
player.DashEnd();
Console.WriteLine($"dash end with dashes unspent: water dash {SetWaterDashesEntity.isWaterDash}");
// Spends one dash by hand so that the second DashEnd sees one fewer dash than the first.
player.Dashes--;
player.DashEnd();
Console.WriteLine($"dash end after spending one (dashes {player.Dashes}): water dash {SetWaterDashesEntity.isWaterDash}");
Frames(level, 1);
// Applies any removal queued during that frame, so Contains reflects it.
level.UpdateLists();
Console.WriteLine($"water berry after water was touched and it rendered: {(level.Entities.Contains(berry) ? "still there" : "removed")}");

Console.WriteLine("== Job 5: push puzzle blocks");
// 8 wide at x 356; the second block's right edge is at 332, so there are 24 pixels of room to
// slide.
Solid wall = new Solid(new Vector2(356, 0), 8, 100, false);
level.Add(wall);
level.UpdateLists();
PushPuzzleBlock[] blocks = level.Tracker.GetEntities<PushPuzzleBlock>().Cast<PushPuzzleBlock>().ToArray();
Console.WriteLine($"group of {blocks[0].Group.Count} at x {string.Join(", ", blocks.Select(b => b.X))}; wall at x 356");
Console.WriteLine($"dash right into the second block: {blocks[1].OnDashCollide(player, Vector2.UnitX)}");
Frames(level, 3);
Console.WriteLine($"sliding: x {string.Join(", ", blocks.Select(b => b.X))}");
// With the 3 frames before, this gives 62 frames of sliding in all.
Frames(level, 59);
// Cleared so that the tile count covers the drawing of the next frame only.
Draw.Drawn.Clear();
Frames(level, 1);
Console.WriteLine($"stopped at the wall: x {string.Join(", ", blocks.Select(b => b.X))}, tiles drawn: {Draw.Drawn.Count(d => d.What == "tilesets/P")}");

Console.WriteLine("== Job 6: four-surface water");
FourSurfaceWater water = level.Tracker.GetEntities<Water>().OfType<FourSurfaceWater>().First();
foreach (Water.Surface surface in water.Surfaces)
    Console.WriteLine($"surface facing {surface.Outwards}: {surface.Rays.Count} rays, lengths {surface.Rays.Min(r => r.Length):0}..{surface.Rays.Max(r => r.Length):0}");
// Cleared so that only this water's drawing is inspected.
Draw.Drawn.Clear();
water.Render();
Drawing fill = Draw.Drawn.First(d => d.What == "rect");
Console.WriteLine($"fill drawn at {fill.Position} size {fill.Extra} in {fill.Color}; Water.FillColor back to {Water.FillColor}");
var meshes = Draw.Drawn.Where(d => d.What == "mesh").Select(d => (Microsoft.Xna.Framework.Graphics.VertexPositionColor[])d.Extra).ToList();
for (int i = 0; i < meshes.Count; i++)
{
    // The last Width / 4 quads of a mesh are the surface strip.
    var strip = meshes[i].Skip(meshes[i].Length - water.Surfaces[i].Width / 4 * 6).ToArray();
    Console.WriteLine($"surface facing {water.Surfaces[i].Outwards}: {meshes[i].Length} vertices, strip colour {strip[0].Color}, strip spans x {strip.Min(v => v.Position.X):0.0}..{strip.Max(v => v.Position.X):0.0}, y {strip.Min(v => v.Position.Y):0.0}..{strip.Max(v => v.Position.Y):0.0}");
}
// In a CustomSurface mesh the fill quads (Width / 4 * 6 vertices) come first, then 6 vertices per
// ray; taking every sixth of the ray vertices gives one vertex per ray, whose colour is ray colour
// i % count, so with two colours they alternate red and green.
var rayTops = meshes[1].Skip(water.Surfaces[1].Width / 4 * 6).Take(water.Surfaces[1].Rays.Count * 6).Where((_, i) => i % 6 == 0).ToList();
Console.WriteLine($"left surface rays drawn in its own colours: {rayTops.Count(c => c.Color.G == 0 && c.Color.B == 0)} red, {rayTops.Count(c => c.Color.R == 0 && c.Color.B == 0)} green, of {rayTops.Count}");
Draw.Drawn.Clear();
water.RenderDisplacement();
// Both calls go through the RenderDisplacement hook chain, so the count shows which of the two
// waters drew displacement.
pool.RenderDisplacement();
Console.WriteLine($"displacement drawn for the plain water only: {Draw.Drawn.Count(d => d.What == "displacement")} time(s)");

Console.WriteLine("== Job 4: movable respawn");
MovableRespawn marker = level.Tracker.GetEntity<MovableRespawn>();
// 32 by 8 at (190, 80), directly below the marker at (200, 64); Platform.Awake links the platform
// with any StaticMover whose SolidChecker accepts it.
Solid platform = new Solid(new Vector2(190, 80), 32, 8, false);
level.Add(platform);
level.UpdateLists();
Console.WriteLine($"marker at {marker.Position} on a platform at {platform.Position}");
// MoveTo shifts the platform by (24, -8) and shifts the entity of each linked StaticMover by the
// same amount.
platform.MoveTo(platform.Position + new Vector2(24, -8));
Console.WriteLine($"platform moved to {platform.Position}; marker rode it to {marker.Position}");
// The Die chain returns the dead body and queues the player for removal; a second call on a dead
// player returns null.
PlayerDeadBody body = player.Die(Vector2.UnitX);
Console.WriteLine($"player died; the dead body's death action is the marker's {body.DeathAction.Method.Name}");
// The body's timer must reach one second; it then removes itself and calls DoScreenWipe, which in
// the stub runs the death action at once.
Frames(level, 62);
Player respawned = level.Tracker.GetEntity<Player>();
Console.WriteLine($"death animation over: a new player came back at {respawned.Position} (intro {respawned.IntroType}, {respawned.SpriteMode}), screen wiped in: {level.LastWipeIn}");
