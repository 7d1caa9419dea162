// Stand-in for Monocle, the engine under Celeste (not served here): scenes, entities, components,
// the tracker, collision of hitboxes, and drawing, which is recorded instead of rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle
{
    public class Engine
    {
        public static Engine Instance { get; } = new Engine();
        public static Scene Scene { get; set; }
        /// <summary>
        /// Fixed at one sixtieth of a second in this stub, unlike Monocle, whose DeltaTime is set
        /// every frame from the elapsed game time and the time rate.
        /// </summary>
        public static float DeltaTime { get; private set; } = 1f / 60f;
        public static string ContentDirectory { get; set; } = AppContext.BaseDirectory;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackedAttribute : Attribute
    {
        public bool Inherited;

        public TrackedAttribute(bool inherited = false)
        {
            Inherited = inherited;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackedAsAttribute : Attribute
    {
        public Type TrackedAsType;

        public TrackedAsAttribute(Type trackedAsType)
        {
            TrackedAsType = trackedAsType;
        }
    }

    /// <summary>
    /// Lists the scene's entities under each tracked type they count as.
    /// </summary>
    public class Tracker
    {
        private readonly Dictionary<Type, List<Entity>> entities = new();

        private static IEnumerable<Type> TrackedAs(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                TrackedAttribute tracked = t.GetCustomAttribute<TrackedAttribute>(false);
                if (tracked != null && (t == type || tracked.Inherited))
                    yield return t;
            }
            foreach (TrackedAsAttribute trackedAs in type.GetCustomAttributes<TrackedAsAttribute>(false))
                yield return trackedAs.TrackedAsType;
        }

        internal void Add(Entity entity)
        {
            foreach (Type type in TrackedAs(entity.GetType()))
            {
                if (!entities.TryGetValue(type, out List<Entity> list))
                    entities[type] = list = new List<Entity>();
                list.Add(entity);
            }
        }

        internal void Remove(Entity entity)
        {
            foreach (Type type in TrackedAs(entity.GetType()))
                entities[type].Remove(entity);
        }

        public List<Entity> GetEntities<T>() where T : Entity
        {
            if (entities.TryGetValue(typeof(T), out List<Entity> list))
                return list;
            if (typeof(T).IsDefined(typeof(TrackedAttribute), false))
                return entities[typeof(T)] = new List<Entity>();
            throw new KeyNotFoundException($"{typeof(T).Name} is not tracked");
        }

        public T GetEntity<T>() where T : Entity => (T)GetEntities<T>().FirstOrDefault();
    }

    /// <summary>
    /// Adding and removing take effect at the next UpdateLists: new entities get Added, then Awake.
    /// </summary>
    public class Scene
    {
        public bool Paused;
        public readonly Tracker Tracker = new Tracker();
        public readonly List<Entity> Entities = new();
        private readonly List<Entity> toAdd = new();
        private readonly List<Entity> toRemove = new();

        public void Add(Entity entity) => toAdd.Add(entity);

        public void Remove(Entity entity) => toRemove.Add(entity);

        public void UpdateLists()
        {
            foreach (Entity entity in toRemove.Where(Entities.Contains).ToList())
            {
                Entities.Remove(entity);
                Tracker.Remove(entity);
                entity.Removed(this);
            }
            toRemove.Clear();
            List<Entity> added = toAdd.Where(entity => !Entities.Contains(entity)).ToList();
            toAdd.Clear();
            foreach (Entity entity in added)
            {
                Entities.Add(entity);
                Tracker.Add(entity);
                entity.Added(this);
            }
            foreach (Entity entity in added)
                entity.Awake(this);
        }

        public virtual void Update()
        {
            UpdateLists();
            if (!Paused)
                foreach (Entity entity in Entities.ToList())
                    entity.Update();
        }

        public virtual void Render()
        {
            foreach (Entity entity in Entities.OrderByDescending(entity => entity.Depth).ToList())
                if (entity.Visible)
                    entity.Render();
        }

        public bool CollideCheck(Rectangle rect, Entity entity) => entity.Collidable && entity.Collider != null && entity.Collider.Collide(rect);
    }

    public class Entity
    {
        public Vector2 Position;
        public Scene Scene;
        public int Depth;
        public bool Visible = true;
        public bool Collidable = true;
        public readonly ComponentList Components = new ComponentList();
        private Collider collider;

        public Entity(Vector2 position)
        {
            Position = position;
        }

        public Entity() : this(Vector2.Zero)
        {
        }

        public Collider Collider
        {
            get => collider;
            // Setting null throws a NullReferenceException in this stub, because the setter
            // dereferences the new collider, while Monocle's Entity accepts a null collider.
            set
            {
                collider = value;
                collider.Entity = this;
            }
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => Collider?.Width ?? 0f;
        public float Height => Collider?.Height ?? 0f;
        public float Left => Collider?.AbsoluteLeft ?? X;
        public float Top => Collider?.AbsoluteTop ?? Y;
        public float Right => Left + Width;
        public float Bottom => Top + Height;
        public Vector2 Center => new Vector2(Left + Width / 2f, Top + Height / 2f);

        public virtual void Added(Scene scene) => Scene = scene;

        public virtual void Awake(Scene scene)
        {
        }

        public virtual void Removed(Scene scene) => Scene = null;

        public virtual void Update()
        {
            foreach (Component component in Components.ToList())
                component.Update();
        }

        public virtual void Render()
        {
            foreach (Component component in Components.ToList())
                if (component.Visible)
                    component.Render();
        }

        public void Add(Component component)
        {
            Components.Add(component);
            component.Entity = this;
        }

        public void RemoveSelf() => Scene?.Remove(this);

        public bool CollideCheck(Entity other, Vector2 at)
        {
            Vector2 was = Position;
            Position = at;
            bool hit = CollideCheck(other);
            Position = was;
            return hit;
        }

        /// <summary>
        /// The other collider is tested only as its Bounds rectangle, so its position and size are
        /// cut to whole pixels. Monocle instead tests the two colliders against each other, in
        /// floats for two hitboxes.
        /// </summary>
        public bool CollideCheck(Entity other) => other != this && other.Collidable && Collider != null && other.Collider != null && Collider.Collide(other.Collider.Bounds);

        public bool CollideCheckOutside(Entity other, Vector2 at) => !CollideCheck(other) && CollideCheck(other, at);

        public T CollideFirst<T>(Vector2 at) where T : Entity => (T)Scene.Tracker.GetEntities<T>().FirstOrDefault(other => CollideCheck(other, at));

        public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;
    }

    public class Component
    {
        public Entity Entity;
        public bool Visible = true;

        public virtual void Update()
        {
        }

        public virtual void Render()
        {
        }
    }

    public class ComponentList : List<Component>
    {
        public T Get<T>() where T : Component => this.OfType<T>().FirstOrDefault();
    }

    public abstract class Collider
    {
        public Entity Entity;
        public abstract float Width { get; }
        public abstract float Height { get; }
        public abstract float AbsoluteLeft { get; }
        public abstract float AbsoluteTop { get; }
        public Rectangle Bounds => new Rectangle((int)AbsoluteLeft, (int)AbsoluteTop, (int)Width, (int)Height);

        public bool Collide(Rectangle rect) => AbsoluteLeft + Width > rect.Left && AbsoluteTop + Height > rect.Top && AbsoluteLeft < rect.Right && AbsoluteTop < rect.Bottom;
    }

    public class Hitbox : Collider
    {
        private readonly float width, height;
        public Vector2 Position;

        public Hitbox(float width, float height, float x = 0f, float y = 0f)
        {
            this.width = width;
            this.height = height;
            Position = new Vector2(x, y);
        }

        public override float Width => width;
        public override float Height => height;
        public override float AbsoluteLeft => Entity.X + Position.X;
        public override float AbsoluteTop => Entity.Y + Position.Y;
    }

    public static class Calc
    {
        public static Random Random = new Random();

        public static float Range(this Random random, float min, float max) => min + (float)random.NextDouble() * (max - min);

        public static Vector2 Range(this Random random, Vector2 min, Vector2 max) => new Vector2(Range(random, min.X, max.X), Range(random, min.Y, max.Y));

        public static Vector2 Perpendicular(this Vector2 vector) => new Vector2(-vector.Y, vector.X);

        public static byte HexToByte(char c) => Convert.ToByte(c.ToString(), 16);

        /// <summary>
        /// This stub reads exactly six hex digits from index 0, so a leading '#' makes
        /// Convert.ToByte throw. Monocle's HexToColor skips a leading '#'.
        /// </summary>
        public static Color HexToColor(string hex) => new Color(
            HexToByte(hex[0]) * 16 + HexToByte(hex[1]), HexToByte(hex[2]) * 16 + HexToByte(hex[3]), HexToByte(hex[4]) * 16 + HexToByte(hex[5]));
    }

    /// <summary>
    /// What was drawn: a texture path or shape, where, in which colour, and any extra (a size, a
    /// flip, a mesh).
    /// </summary>
    public record Drawing(string What, Vector2 Position, Color Color, object Extra = null);

    public static class Draw
    {
        public static readonly List<Drawing> Drawn = new();
        public static MTexture Pixel = new MTexture("pixel");

        public static void Record(string what, Vector2 position, Color color, object extra = null) => Drawn.Add(new Drawing(what, position, color, extra));

        public static void Point(Vector2 at, Color color) => Record("point", at, color);

        public static void Rect(float x, float y, float width, float height, Color color) => Record("rect", new Vector2(x, y), color, new Vector2(width, height));

        public static void Rect(Collider collider, Color color) => Rect(collider.AbsoluteLeft, collider.AbsoluteTop, collider.Width, collider.Height, color);
    }

    public class MTexture
    {
        public readonly string AtlasPath;

        public MTexture(string atlasPath)
        {
            AtlasPath = atlasPath;
        }

        public void Draw(Vector2 position, Vector2 origin, Color color) => Monocle.Draw.Record(AtlasPath, position - origin, color);

        /// <summary>
        /// Scale and rotation are ignored and not recorded in this stub; Monocle's DrawCentered
        /// draws the texture scaled and rotated about its centre.
        /// </summary>
        public void DrawCentered(Vector2 position, Color color, float scale, float rotation, SpriteEffects flip) => Monocle.Draw.Record(AtlasPath, position, color, flip);
    }

    public class Atlas
    {
        public MTexture this[string id] => new MTexture(id);
    }

    public class Sprite : Component
    {
        public readonly string Path;
        public string CurrentAnimationID;
        internal readonly Dictionary<string, string> Animations = new();

        public Sprite(string path)
        {
            Path = path;
        }

        public void Play(string id)
        {
            if (!Animations.ContainsKey(id))
                throw new Exception($"No animation {id} in sprite {Path}");
            CurrentAnimationID = id;
        }

        public override void Render() => Draw.Record(Path + Animations[CurrentAnimationID], Entity.Position, Color.White);
    }

    /// <summary>
    /// Sprites XML: each child of the root is a sprite id with a path, and its Loop and Anim
    /// children are its animations.
    /// </summary>
    public class SpriteBank
    {
        private readonly Dictionary<string, XmlElement> sprites = new();

        public SpriteBank(Atlas atlas, string xmlPath) : this(atlas, Load(xmlPath))
        {
        }

        public SpriteBank(Atlas atlas, XmlDocument xml)
        {
            foreach (XmlElement sprite in xml.DocumentElement.ChildNodes.OfType<XmlElement>())
                sprites[sprite.Name] = sprite;
        }

        private static XmlDocument Load(string xmlPath)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(Engine.ContentDirectory, xmlPath));
            return xml;
        }

        public Sprite Create(string id)
        {
            if (!sprites.TryGetValue(id, out XmlElement xml))
                throw new Exception($"Missing sprite {id}");
            // Only the sprite's path and each animation's id and path are read here. Monocle's
            // SpriteBank also reads frames, delays, origins and other settings.
            Sprite sprite = new Sprite(xml.GetAttribute("path"));
            foreach (XmlElement anim in xml.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Loop" || e.Name == "Anim"))
                sprite.Animations[anim.GetAttribute("id")] = anim.GetAttribute("path");
            return sprite;
        }
    }

    public class VirtualMap<T>
    {
        private readonly T[,] cells;
        public int Columns => cells.GetLength(0);
        public int Rows => cells.GetLength(1);

        public VirtualMap(int columns, int rows, T emptyValue = default)
        {
            cells = new T[columns, rows];
            for (int x = 0; x < columns; x++)
                for (int y = 0; y < rows; y++)
                    cells[x, y] = emptyValue;
        }

        public T this[int x, int y]
        {
            // An index out of range throws IndexOutOfRangeException in this stub, while Monocle's
            // VirtualMap returns its empty value there.
            get => cells[x, y];
            set => cells[x, y] = value;
        }
    }

    public class TileGrid : Component
    {
        public Vector2 Position;
        public readonly VirtualMap<MTexture> Tiles;

        public TileGrid(int columns, int rows)
        {
            Tiles = new VirtualMap<MTexture>(columns, rows);
        }

        /// <summary>
        /// Tiles are spaced a fixed 8 px apart in this stub, whereas Monocle's TileGrid uses the
        /// tile width and height passed to it.
        /// </summary>
        public override void Render()
        {
            for (int x = 0; x < Tiles.Columns; x++)
                for (int y = 0; y < Tiles.Rows; y++)
                    Tiles[x, y]?.Draw(Entity.Position + Position + new Vector2(x * 8, y * 8), Vector2.Zero, Color.White);
        }
    }

    public class ParticleType
    {
        public enum ColorModes
        {
            Static,
            Choose,
            Blink,
            Fade
        }

        public Color Color;
        public Color Color2;
        public ColorModes ColorMode;
        public float LifeMin;
        public float LifeMax;
        public float SpeedMin;
        public float SpeedMax;
        public float Size;
    }

    public class ParticleSystem
    {
        public readonly List<(ParticleType Type, Vector2 Position, float Direction)> Emitted = new();

        /// <summary>
        /// Only records the call in this stub; no particle is created, moved or drawn, unlike
        /// Monocle's ParticleSystem.
        /// </summary>
        public void Emit(ParticleType type, Vector2 position, float direction) => Emitted.Add((type, position, direction));
    }
}
