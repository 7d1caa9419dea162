using System;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ScuffedHelper;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

// The mod's hooks and settings are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScuffedHelper.Tests
{
    /// <summary>
    /// Registers the module as Everest does, and loads a room from EntityData as the game does.
    /// </summary>
    public abstract class ModTest : IDisposable
    {
        protected readonly ScuffedHelperModule Module = new ScuffedHelperModule();
        protected readonly Level Level = new Level();

        protected ModTest()
        {
            Everest.Register(Module);
            Engine.Scene = Level;
            Draw.Drawn.Clear();
        }

        public void Dispose() => Everest.Unregister(Module);

        protected static EntityData Data(string name, float x, float y, int width, int height, params (string Key, object Value)[] values) =>
            new EntityData { Name = "ScuffedHelper/" + name, Position = new Vector2(x, y), Width = width, Height = height, Values = values.ToDictionary(v => v.Key, v => v.Value) };

        /// <summary>Loads the room from the loader; the player stands at the spawn, (0, 0) unless set.</summary>
        protected Player Load(params EntityData[] entities)
        {
            Level.Session.LevelData.Entities.AddRange(entities);
            Level.LoadLevel(Player.IntroTypes.None, isFromLoader: true);
            return Level.Tracker.GetEntity<Player>();
        }

        protected T Add<T>(T entity) where T : Entity
        {
            Level.Add(entity);
            Level.UpdateLists();
            return entity;
        }

        protected Water WaterAround(Player player) => Add(new Water(player.Position - new Vector2(20, 30), true, false, 40, 40));

        protected void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Level.Update();
                Level.Render();
            }
        }
    }
}
