// Stand-in for Celeste (not served here): the level, the player, platforms, strawberries and
// spinners as far as the mod calls them. Hooked methods run through their On.Celeste hooks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public static class GFX
    {
        public static Atlas Game = new Atlas();
        public static Autotiler FGAutotiler = new Autotiler();
        /// <summary>The game's own sprites, as far as the stand-in's entities use them.</summary>
        public static SpriteBank SpriteBank = new SpriteBank(Game, Xml(
            "<Sprites><strawberry path='collectables/strawberry/'><Loop id='idle' path='normal'/></strawberry></Sprites>"));

        private static XmlDocument Xml(string text)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(text);
            return xml;
        }
    }

    /// <summary>Gives each filled cell of the map a tile of its tile type; edges are not worked out.</summary>
    public class Autotiler
    {
        public struct Behaviour
        {
            public bool EdgesExtend;
            public bool EdgesIgnoreOutOfLevel;
            public bool PaddingIgnoreOutOfLevel;
        }

        public struct Generated
        {
            public TileGrid TileGrid;
        }

        public Generated GenerateMap(VirtualMap<char> mapData, Behaviour behaviour)
        {
            TileGrid grid = new TileGrid(mapData.Columns, mapData.Rows);
            for (int x = 0; x < mapData.Columns; x++)
                for (int y = 0; y < mapData.Rows; y++)
                    if (mapData[x, y] != '0')
                        grid.Tiles[x, y] = GFX.Game["tilesets/" + mapData[x, y]];
            return new Generated { TileGrid = grid };
        }
    }

    public class EntityData
    {
        public int ID;
        public string Name;
        public Vector2 Position;
        public int Width;
        public int Height;
        public Dictionary<string, object> Values = new();

        private string Value(string key) => Values.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;

        public string Attr(string key, string defaultValue = "") => Value(key) ?? defaultValue;

        public int Int(string key, int defaultValue = 0) => int.TryParse(Value(key), CultureInfo.InvariantCulture, out int value) ? value : defaultValue;

        public float Float(string key, float defaultValue = 0f) => float.TryParse(Value(key), CultureInfo.InvariantCulture, out float value) ? value : defaultValue;

        public bool Bool(string key, bool defaultValue = false) => bool.TryParse(Value(key), out bool value) ? value : defaultValue;

        public char Char(string key, char defaultValue = '\0') => char.TryParse(Value(key), out char value) ? value : defaultValue;
    }

    public struct EntityID
    {
        public string Level;
        public int ID;

        public EntityID(string level, int id)
        {
            Level = level;
            ID = id;
        }
    }

    public struct PlayerInventory
    {
        public bool Backpack;
    }

    public class LevelData
    {
        public string Name = "a";
        public List<EntityData> Entities = new();
        public Vector2 Spawn;
    }

    public class Session
    {
        public PlayerInventory Inventory = new PlayerInventory { Backpack = true };
        public LevelData LevelData = new LevelData();
    }

    public class Level : Scene
    {
        public Session Session = new Session();
        public ParticleSystem ParticlesFG = new ParticleSystem();
        public Entity RetryPlayerCorpse;
        /// <summary>The last screen wipe: true for a wipe in.</summary>
        public bool? LastWipeIn;

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) =>
            On.Celeste.Level.LoadLevelHooks.Chain((self, intro, fromLoader) => self.orig_LoadLevel(intro, fromLoader))(this, playerIntro, isFromLoader);

        /// <summary>Builds the room's entities by their Everest names, then the player at the spawn.</summary>
        private void orig_LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader)
        {
            foreach (EntityData data in Session.LevelData.Entities)
            {
                Type type = Everest.EntityTypes[data.Name];
                EntityID id = new EntityID(Session.LevelData.Name, data.ID);
                bool takesID = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) }) != null;
                // Every entity gets offset zero, so EntityData positions act as level positions;
                // the game passes the room's top-left corner as the offset.
                Add((Entity)Activator.CreateInstance(type, takesID ? new object[] { data, Vector2.Zero, id } : new object[] { data, Vector2.Zero }));
            }
            Player player = LoadNewPlayer(Session.LevelData.Spawn, Session.Inventory.Backpack ? PlayerSpriteMode.Madeline : PlayerSpriteMode.MadelineNoBackpack);
            player.IntroType = playerIntro;
            Add(player);
            UpdateLists();
        }

        public void Reload()
        {
            foreach (Entity entity in Entities)
                Remove(entity);
            UpdateLists();
            LoadLevel(Player.IntroTypes.Respawn);
        }

        private static Player LoadNewPlayer(Vector2 position, PlayerSpriteMode spriteMode) => new Player(position, spriteMode);

        public void DoScreenWipe(bool wipeIn, Action onComplete = null)
        {
            // The stub records the direction and runs onComplete at once; in the game the wipe
            // plays first and calls onComplete when it ends.
            LastWipeIn = wipeIn;
            onComplete?.Invoke();
        }
    }

    public enum PlayerSpriteMode
    {
        Madeline,
        MadelineNoBackpack
    }

    public class PlayerHair : Component
    {
        public Color Color = Player.NormalHairColor;
    }

    [Tracked]
    public class Player : Entity
    {
        public enum IntroTypes
        {
            Transition,
            Respawn,
            WalkInRight,
            WalkInLeft,
            Jump,
            WakeUp,
            Fall,
            TempleMirrorVoid,
            None,
            ThinkForABit
        }

        public const int StDash = 2;
        public static readonly Color NormalHairColor = Calc.HexToColor("AC3232");
        public int Dashes = 1;
        public IntroTypes IntroType;
        public readonly PlayerSpriteMode SpriteMode;
        public readonly PlayerHair Hair = new PlayerHair();
        public bool Dead { get; private set; }

        public Player(Vector2 position, PlayerSpriteMode spriteMode) : base(position)
        {
            SpriteMode = spriteMode;
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Add(Hair);
        }

        /// <summary>
        /// evenIfInvincible and registerDeathInStats reach the hooks but the stub body ignores
        /// them; in the game they decide whether invincibility is bypassed and whether the death is
        /// counted.
        /// </summary>
        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
            On.Celeste.Player.DieHooks.Chain((self, dir, invincible, stats) => self.orig_Die(dir))(this, direction, evenIfInvincible, registerDeathInStats);

        private PlayerDeadBody orig_Die(Vector2 direction)
        {
            if (Dead)
                return null;
            Dead = true;
            PlayerDeadBody body = new PlayerDeadBody(this, direction);
            Scene.Remove(this);
            Scene.Add(body);
            return body;
        }

        /// <summary>True while the player's head is in water.</summary>
        public bool SwimUnderwaterCheck() => On.Celeste.Player.SwimUnderwaterCheckHooks.Chain(self => self.CollideCheck<Water>(self.Position - Vector2.UnitY * 9f))(this);

        /// <summary>
        /// Always returns StDash and moves nothing; the game's DashUpdate moves the player and
        /// returns the next state.
        /// </summary>
        public int DashUpdate() => On.Celeste.Player.DashUpdateHooks.Chain(self => StDash)(this);

        public void DashEnd() => On.Celeste.Player.DashEndHooks.Chain(self => { })(this);

        public override void Render() => On.Celeste.Player.RenderHooks.Chain(self => Draw.Record("player", self.Position, self.Hair.Color))(this);
    }

    /// <summary>
    /// Its death animation ends after a second; then DeathAction runs, Level.Reload when none is set.
    /// </summary>
    public class PlayerDeadBody : Entity
    {
        public Action DeathAction;
        private float time;
        private bool finished;

        public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position)
        {
        }

        public override void Update()
        {
            base.Update();
            time += Engine.DeltaTime;
            if (time >= 1f && !finished)
            {
                finished = true;
                Level level = (Level)Scene;
                RemoveSelf();
                level.DoScreenWipe(false, DeathAction ?? level.Reload);
            }
        }
    }

    [Tracked]
    public class Strawberry : Entity
    {
        private Sprite sprite;

        /// <summary>
        /// gid and the data's values are ignored; the game's strawberry keeps gid as its ID.
        /// </summary>
        public Strawberry(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset)
        {
            Collider = new Hitbox(14f, 14f, -7f, -7f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Added(Scene scene)
        {
            base.Added(scene);
            sprite = GFX.SpriteBank.Create("strawberry");
            Add(sprite);
            sprite.Play("idle");
        }
    }

    public enum CrystalColor
    {
        Blue,
        Red,
        Purple,
        Rainbow
    }

    [Tracked]
    public class CrystalStaticSpinner : Entity
    {
        public readonly CrystalColor Color;

        public CrystalStaticSpinner(EntityData data, Vector2 offset, CrystalColor color) : base(data.Position + offset)
        {
            Color = color;
            Collider = new Hitbox(12f, 12f, -6f, -6f);
        }
    }

    public enum DashCollisionResults
    {
        Rebound,
        NormalCollision,
        NormalOverride,
        Bounce,
        Ignore
    }

    /// <summary>
    /// Carries the StaticMovers that say they ride it (found when it wakes) as it moves.
    /// </summary>
    public abstract class Platform : Entity
    {
        public Func<Player, Vector2, DashCollisionResults> OnDashCollide;
        private readonly List<StaticMover> staticMovers = new();
        private Vector2 movementCounter;

        /// <summary>
        /// safe is dropped; the game's Platform keeps it in its Safe field.
        /// </summary>
        public Platform(Vector2 position, bool safe) : base(position)
        {
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            foreach (StaticMover mover in scene.Entities.SelectMany(entity => entity.Components.OfType<StaticMover>()))
                if (mover.Platform == null && (this is Solid solid && mover.SolidChecker != null && mover.SolidChecker(solid)
                    || this is JumpThru jumpThru && mover.JumpThruChecker != null && mover.JumpThruChecker(jumpThru)))
                {
                    mover.Platform = this;
                    staticMovers.Add(mover);
                }
        }

        public void ShakeStaticMovers(Vector2 amount) => staticMovers.ForEach(mover => mover.OnShake?.Invoke(amount));

        private void MoveExact(Vector2 amount)
        {
            Position += amount;
            staticMovers.ForEach(mover => mover.Entity.Position += amount);
        }

        public void MoveTo(Vector2 position)
        {
            movementCounter = Vector2.Zero;
            MoveExact(position - Position);
        }

        public bool MoveHCollideSolids(float moveH, bool thruDashBlocks, Action<Vector2, Vector2, Platform> onCollide = null) =>
            MoveCollideSolids(ref movementCounter.X, moveH, Vector2.UnitX, onCollide);

        public bool MoveVCollideSolids(float moveV, bool thruDashBlocks, Action<Vector2, Vector2, Platform> onCollide = null) =>
            MoveCollideSolids(ref movementCounter.Y, moveV, Vector2.UnitY, onCollide);

        /// <summary>
        /// Keeps the sub-pixel remainder and moves a pixel at a time; stops before another
        /// collidable Solid and calls onCollide(direction, moved, hit).
        /// </summary>
        private bool MoveCollideSolids(ref float counter, float amount, Vector2 axis, Action<Vector2, Vector2, Platform> onCollide)
        {
            counter += amount;
            int pixels = (int)Math.Round(counter, MidpointRounding.ToEven);
            counter -= pixels;
            Vector2 step = axis * Math.Sign(pixels);
            for (int moved = 0; moved < Math.Abs(pixels); moved++)
            {
                Solid hit = CollideFirst<Solid>(Position + step);
                if (hit != null)
                {
                    counter = 0f;
                    onCollide?.Invoke(step, step * moved, hit);
                    return true;
                }
                MoveExact(step);
            }
            return false;
        }
    }

    [Tracked(true)]
    public class Solid : Platform
    {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, safe)
        {
            Collider = new Hitbox(width, height);
        }
    }

    [Tracked(true)]
    public class JumpThru : Platform
    {
        public JumpThru(Vector2 position, int width, bool safe) : base(position, safe)
        {
            Collider = new Hitbox(width, 5f);
        }
    }

    public class StaticMover : Component
    {
        public Func<Solid, bool> SolidChecker;
        public Func<JumpThru, bool> JumpThruChecker;
        public Action<Vector2> OnShake;
        public Platform Platform;
    }
}
