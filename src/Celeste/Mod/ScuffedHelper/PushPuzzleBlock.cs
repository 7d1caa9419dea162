/*
 * Dash-pushed solid blocks that form groups. Each block flood-fills through touching blocks with
 * the same Index, and the first block of a group to wake becomes its master. The master owns the
 * shared move list, the target position and one autotiled TileGrid for the whole group. Dashing
 * into any member reaches the master's OnDash, which shifts the target by moveDistance along the
 * dash, and each Update the master eases every member toward it, leading edge first. If a member
 * hits a solid outside the group, keyOnCollide snaps the whole group back into line with that
 * member.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FMOD.Studio;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.ScuffedHelper
{
    [CustomEntity("ScuffedHelper/PushPuzzleBlock")]
    [Tracked(false)]
    class PushPuzzleBlock : Solid
	{
		/// <summary>
		/// Autotiled grid for the whole group; only the master builds one, and every member renders
		/// the master's.
		/// </summary>
		private TileGrid tiles;
        private char tileType;

        /// <summary>
        /// Blocks group only with touching blocks that share this value; Render also uses it to
        /// offset the noise time.
        /// </summary>
        public int Index;
		public Vector2 StartPos;
		public Vector2 TargetPos;
        /// <summary>
        /// Pixels the target moves per dash; the default of 32 is four tiles.
        /// </summary>
        public int moveDistance;
        private Vector2 dashDirection;

        /// <summary>
        /// The group's master; on the master itself this points to itself.
        /// </summary>
        private PushPuzzleBlock master;


        public bool HasGroup { get; private set; }

		public bool MasterOfGroup { get; private set; }


		private bool awake;


		public List<PushPuzzleBlock> Group;

		/// <summary>
		/// Each member paired with its offset from the master; the master reorders this on each
		/// dash, and members move in list order.
		/// </summary>
		public List<KeyValuePair<PushPuzzleBlock, Vector2>> Moves;

		/// <summary>
		/// This block's position minus the master's, fixed when the group forms.
		/// </summary>
		public Vector2 MasterOffset;

		/// <summary>
		/// Pixel bounds of the whole group, grown as members are added and then used to size the
		/// tile map.
		/// </summary>
		public Point GroupBoundsMin;

		public Point GroupBoundsMax;
        public Color BlockColour;
        private bool advancedRender = false;

        public PushPuzzleBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, safe: true)
        {
            StartPos = data.Position + offset;
            TargetPos = StartPos;
            Index = data.Int("index");
            moveDistance = data.Int("moveDistance", 32);
            // The master's tile type paints every tile of the group, so members' own values only
            // matter when they are master.
            tileType = data.Char("tiletype", 'P');
            Logger.Log("Scuffed Helper", $"{tileType}");
            // Multiplying by the alpha (default 0.8) scales all four channels, so the default
            // purple is stored premultiplied.
            BlockColour = (new Color(data.Int("r", 36), data.Int("g", 8), data.Int("b", 78)));
            BlockColour *= (data.Float("a", 0.8f));
            Logger.Log("Scuffed Helper", $"{BlockColour.A}");
        }

		public override void Awake(Scene scene)
		{
			base.Awake(scene);
			awake = true;
			// A block already pulled into another block's group skips this; only the first of its
			// group to wake builds the group.
			if (!HasGroup)
			{
				MasterOfGroup = true;
				master = this;
				MasterOffset = Vector2.Zero;
				Moves = new List<KeyValuePair<PushPuzzleBlock, Vector2>>();
				Group = new List<PushPuzzleBlock>();
				GroupBoundsMin = new Point((int)base.X, (int)base.Y);
				GroupBoundsMax = new Point((int)base.Right, (int)base.Bottom);

				AddToGroupAndFindChildren(this);
				// Bounds in 8-pixel tiles with one extra column and row: a group spanning X 0 to
				// 16 gives (16 - 0) / 8 + 1 = 3 tiles wide, the last left as '0'.
				Microsoft.Xna.Framework.Rectangle bounds = new Microsoft.Xna.Framework.Rectangle(GroupBoundsMin.X / 8, GroupBoundsMin.Y / 8, (GroupBoundsMax.X - GroupBoundsMin.X) / 8 + 1, (GroupBoundsMax.Y - GroupBoundsMin.Y) / 8 + 1);
				
				VirtualMap<char> tileMap = new VirtualMap<char>(bounds.Width, bounds.Height, '0');
				foreach (PushPuzzleBlock block in Group)
				{
					// Member's tile rectangle relative to the map origin; filling it all with the
					// master's tile type lets the autotiler join members into one shape.
					int tx = (int)(block.X / 8f) - bounds.X;
					int ty = (int)(block.Y / 8f) - bounds.Y;
					int tw = (int) (block.Width / 8f);
					int th = (int) (block.Height / 8f);
					for (int x = tx; x < tx + tw; x++)
					{
						for (int y = ty; y < ty + th; y++)
						{
							tileMap[x, y] = this.tileType;
						}
					}
				}
                tiles = GFX.FGAutotiler.GenerateMap(tileMap, new Autotiler.Behaviour
				{
					EdgesExtend = false,
					EdgesIgnoreOutOfLevel = false,
					PaddingIgnoreOutOfLevel = false
				}).TileGrid;
				// The grid is a component of the master, so its offset is the group's top-left
				// minus the master's position.
				tiles.Position = new Vector2(GroupBoundsMin.X - base.X, GroupBoundsMin.Y - base.Y);
				Add(tiles);
			}
			// Runs for every member as it wakes; see TryToInitPosition.
			TryToInitPosition();
		}

        /// <summary>
        /// Returns early while any member has not woken yet, so only the call that finds the whole
        /// group awake acts; TargetPos still equals the start then, so MoveToTarget moves nothing
        /// and just snaps each member to master position plus offset.
        /// </summary>
        private void TryToInitPosition()
        {
            if (MasterOfGroup)
            {
                foreach (PushPuzzleBlock item in Group)
                {
                    if (!item.awake)
                    {
                        return;
                    }
                }
                MoveToTarget();
            }
			else
			{
                master.TryToInitPosition();
            }
        }


		/// <summary>
		/// Recursive flood fill run on the master: grows the bounds, marks the block grouped,
		/// points its dash handler at the master's OnDash, records its offset and move entry, then
		/// recurses into each ungrouped tracked block with the same Index touching it.
		/// </summary>
		private void AddToGroupAndFindChildren(PushPuzzleBlock from)
		{
			if (from.X < GroupBoundsMin.X)
			{
				GroupBoundsMin.X = (int)from.X;
			}
			if (from.Y < GroupBoundsMin.Y)
			{
				GroupBoundsMin.Y = (int)from.Y;
			}
			if (from.Right > GroupBoundsMax.X)
			{
				GroupBoundsMax.X = (int)from.Right;
			}
			if (from.Bottom > GroupBoundsMax.Y)
			{
				GroupBoundsMax.Y = (int)from.Bottom;
			}
			from.HasGroup = true;
			from.OnDashCollide = OnDash;
			// Zero for the master itself.
			from.MasterOffset = from.Position - Position;
			Group.Add(from);
			Moves.Add(new KeyValuePair<PushPuzzleBlock, Vector2>(from, from.MasterOffset));
			if (from != this)
			{
				from.master = this;
			}

            // Two probes, one widened a pixel left and right and one a pixel up and down, so
            // blocks sharing an edge join but blocks touching only at a corner do not.
            foreach (PushPuzzleBlock c in Scene.Tracker.GetEntities<PushPuzzleBlock>())
			{
				if (!c.HasGroup && c.Index == Index && (Scene.CollideCheck(new Microsoft.Xna.Framework.Rectangle((int)from.X - 1, (int)from.Y, (int)from.Width + 2, (int)from.Height), c) || Scene.CollideCheck(new Microsoft.Xna.Framework.Rectangle((int)from.X, (int)from.Y - 1, (int)from.Width, (int)from.Height + 2), c)))
				{
					AddToGroupAndFindChildren(c);
				}
            }
		}

		/// <summary>
		/// Every member's OnDashCollide is bound to the master's OnDash, so a hit on any member
		/// ends up here.
		/// </summary>
		private DashCollisionResults OnDash(Player player, Vector2 direction)
		{
			if (MasterOfGroup)
			{
				// Completes any slide still in progress at once, so the group rests on the old
				// target before the new one is set.
				MoveToTarget(true);
				dashDirection = direction;
                // Example: a dash to the right with moveDistance 32 moves the target from X 100 to
                // 132.
                TargetPos += direction * moveDistance;
				// Members furthest along the push direction move first, so those ahead are out of
				// the way before the ones behind them move; other directions keep the current
				// order.
				if (direction == Vector2.UnitX)
				{
					Moves = Moves.OrderBy((KeyValuePair<PushPuzzleBlock, Vector2> key) => -key.Key.Right).ToList();
                }
				if (direction == Vector2.UnitY)
                {
					Moves = Moves.OrderBy((KeyValuePair<PushPuzzleBlock, Vector2> key) => -key.Key.Bottom).ToList();
                }
				if (direction == -Vector2.UnitX)
				{
                    Moves = Moves.OrderBy((KeyValuePair<PushPuzzleBlock, Vector2> key) => key.Key.Left).ToList();
                }
                if (direction == -Vector2.UnitY)
                {
                    Moves = Moves.OrderBy((KeyValuePair<PushPuzzleBlock, Vector2> key) => key.Key.Top).ToList();
                }
            }
			// The player bounces whether or not this block is the master.
			return DashCollisionResults.Bounce;
		}

		public override void Update()
		{
			base.Update();
			// Members are moved by the master, not by their own Update.
			if (MasterOfGroup)
			{
				MoveToTarget();
            }
        }

        /// <summary>
        /// Shared with keyOnCollide: the member being moved right now and whether it hit an outside
        /// solid during this pass.
        /// </summary>
        PushPuzzleBlock collidedBlock;
        bool collided;

        /// <summary>
        /// Without allTheWay each call covers a sixth of what remains: 32 pixels away gives about
        /// 5.3 pixels, then about 4.4 of the remaining 26.7, easing out.
        /// </summary>
        private void MoveToTarget(bool allTheWay = false)
        {
            Vector2 amount = (TargetPos - Position) / 6;
			if (allTheWay)
			{
				amount = TargetPos - Position;
			}
            collided = false;
            foreach (KeyValuePair<PushPuzzleBlock, Vector2> item in Moves)
            {
                PushPuzzleBlock key = item.Key;
				collidedBlock = key;
                key.MoveHCollideSolids(amount.X, false, keyOnCollide);
                key.MoveVCollideSolids(amount.Y, false, keyOnCollide);
                // A collision has already realigned the whole group in keyOnCollide, so the rest
                // must not move by the old amount.
                if (collided)
				{
					break;
				}

            }

            // Once the master lands exactly on the target, every member is snapped to its offset
            // so drift between members cannot build up.
            if (Position == TargetPos)
            {
                foreach (KeyValuePair<PushPuzzleBlock, Vector2> item in Moves)
                {
                    item.Key.MoveTo(Position + item.Value);
                }
            }

        }

        /// <summary>
        /// Collision callback while a member moves; blocks of the same group are ignored, while any
        /// other solid ends the push.
        /// </summary>
        private void keyOnCollide(Vector2 v1, Vector2 v2, Platform p)
        {
            if (p.GetType() == typeof(PushPuzzleBlock))
			{
                if(collidedBlock.master == (p as PushPuzzleBlock).master)
				{
					return;
                }
            }
			collided = true;
            // Trusts the blocked member's position and derives the master's: a member with offset
            // (16, 0) stopped at X 140 puts the master at X 124.
            Vector2 masterDesiredPos = collidedBlock.Position - collidedBlock.MasterOffset;
            master.TargetPos = masterDesiredPos;
            master.MoveTo(masterDesiredPos);
            // Each member, master included, gets that master position plus its offset as both
            // TargetPos and Position, so the next pass has nothing left to move.
            foreach (KeyValuePair<PushPuzzleBlock, Vector2> item in Moves)
            {
                PushPuzzleBlock c = item.Key;
                c.TargetPos = masterDesiredPos + item.Value;
                c.MoveTo(c.TargetPos);
            }
        }

        /// <summary>
        /// Blends component-wise in 0 to 1 float space: pos 0 gives c1, 1 gives c2.
        /// </summary>
        private Color interpolate(Color c1, Color c2, float pos)
        {
            Vector4 v1 = c1.ToVector4();
            Vector4 v2 = c2.ToVector4();
            Vector4 vout = Vector4.Lerp(v1, v2, pos);
            return new Color(vout);
        }

        public override void Render()
        {
            // Animation time runs from the last level load, set by ScuffedHelperModule, divided by
            // 3000 so the noise advances one unit every three seconds.
            TimeSpan timeSpentLoaded = DateTime.Now.Subtract(ScuffedHelperModule.LastLoadTime);
            double timeMS = timeSpentLoaded.TotalMilliseconds / 3000; //controls bg speed
            Color colour1 = new Color(70, 139, 218, 128); //default blue colour
			Color colour2 = new Color(36, 8, 78, 200); //default purple colour

            Vector2 OldPos = Position; //control the drawing of the block but delete after so next frame's collisions have the right pos
			// Draws at the master's position plus this block's offset, so members appear aligned
			// with the master even mid-slide.
			foreach (KeyValuePair<PushPuzzleBlock, Vector2> item in master.Moves)
			{
				if (item.Key == this)
				{
					Position = master.Position + item.Value;
				}
            }
            // Per-pixel path: two noise samples warp the lookup of a third, whose value blends the
            // two colours, and Index * 10 shifts the time per index; otherwise a flat rectangle in
            // BlockColour.
            if (advancedRender)
            {
                for (int x = 0; x < Width; x++)
                {
                    for (int y = 0; y < Height; y++)
                    {
                        float posx = x + Position.X;
                        float posy = y + Position.Y;
                        float absposx = Math.Abs(posx);
                        float absposy = Math.Abs(posy);
                        float shx = (float)Noise.Perlin.perlin(absposx / 5, absposy / 5, timeMS);
                        float shy = (float)Noise.Perlin.perlin(absposx / 5, absposy / 5, timeMS+10);
                        float val = (float)Noise.Perlin.perlin(absposx / 10 + shx, absposy / 10 + shy, timeMS + Index*10);
                        Color c = interpolate(colour1, colour2, val);
                        Draw.Point(new Vector2(posx, posy), c);
                    }
                }
            }
            else
            {
                Draw.Rect(Collider, BlockColour);
            }
            Position = OldPos;
            try
            {
                // Each member draws the master's group grid; a null reference here is swallowed
                // and only the fill is drawn.
                master.Components.Get<TileGrid>().Render();
            }
            catch (NullReferenceException)
            {

            }
            base.Render();
        }
    }
}
