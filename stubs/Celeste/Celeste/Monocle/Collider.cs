// Stand-in for Monocle's colliders (Collider, Hitbox, Circle, ColliderList, Grid): shapes placed on an entity; overlap is tested on boxes (a Grid on its solid cells).
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle {
    public abstract partial class Collider {
        public Entity Entity;
        public Vector2 Position;

        internal virtual void Added(Entity entity) => Entity = entity;
        internal virtual void Removed() => Entity = null;

        public abstract float Width { get; set; }
        public abstract float Height { get; set; }
        public virtual float Left { get => Position.X; set => Position.X = value; }
        public virtual float Top { get => Position.Y; set => Position.Y = value; }
        public float Right { get => Left + Width; set => Left = value - Width; }
        public float Bottom { get => Top + Height; set => Top = value - Height; }
        public float CenterX { get => Left + Width / 2f; set => Left = value - Width / 2f; }
        public float CenterY { get => Top + Height / 2f; set => Top = value - Height / 2f; }
        public Vector2 Center { get => new Vector2(CenterX, CenterY); set { CenterX = value.X; CenterY = value.Y; } }
        public Vector2 AbsolutePosition => Entity == null ? Position : Entity.Position + Position;
        public float AbsoluteLeft => Entity == null ? Left : Entity.X + Left;
        public float AbsoluteTop => Entity == null ? Top : Entity.Y + Top;
        public float AbsoluteRight => AbsoluteLeft + Width;
        public float AbsoluteBottom => AbsoluteTop + Height;

        public Rectangle Bounds => new Rectangle((int)Math.Floor(AbsoluteLeft), (int)Math.Floor(AbsoluteTop), (int)Math.Ceiling(Width), (int)Math.Ceiling(Height));

        // Boxes overlap; a grid counts only its solid cells, a list any of its parts.
        public bool Collide(Collider other) => other switch {
            ColliderList list => list.colliders.Any(Collide),
            Grid grid => grid.CollideRect(AbsoluteLeft, AbsoluteTop, AbsoluteRight, AbsoluteBottom),
            _ => CollideRect(other.AbsoluteLeft, other.AbsoluteTop, other.AbsoluteRight, other.AbsoluteBottom)
        };

        public bool Collide(Rectangle rect) => CollideRect(rect.Left, rect.Top, rect.Right, rect.Bottom);

        internal virtual bool CollideRect(float left, float top, float right, float bottom) =>
            AbsoluteLeft < right && left < AbsoluteRight && AbsoluteTop < bottom && top < AbsoluteBottom;

        public abstract Collider Clone();

        public virtual void Render(Camera camera, Color color) =>
            Draw.HollowRect(AbsoluteLeft, AbsoluteTop, Width, Height, color);
    }

    public partial class Hitbox : Collider {
        private float width, height;

        public Hitbox(float width, float height, float x = 0f, float y = 0f) {
            this.width = width;
            this.height = height;
            Position = new Vector2(x, y);
        }

        public override float Width { get => width; set => width = value; }
        public override float Height { get => height; set => height = value; }

        public override Collider Clone() => new Hitbox(width, height, Position.X, Position.Y);
    }

    public partial class Circle : Collider {
        public float Radius;

        public Circle(float radius, float x = 0f, float y = 0f) {
            Radius = radius;
            Position = new Vector2(x, y);
        }

        /// <summary>
        /// Because overlap is tested on boxes, a circle counts as its bounding square. For example,
        /// a radius-4 circle at (0,0) touches a box at (3,3) to (5,5), since that box is inside the
        /// 8-wide square. Monocle tests that corner against the true circle and finds no overlap.
        /// </summary>
        public override float Width { get => Radius * 2f; set => Radius = value / 2f; }
        public override float Height { get => Radius * 2f; set => Radius = value / 2f; }
        public override float Left { get => Position.X - Radius; set => Position.X = value + Radius; }
        public override float Top { get => Position.Y - Radius; set => Position.Y = value + Radius; }

        public override Collider Clone() => new Circle(Radius, Position.X, Position.Y);

        public override void Render(Camera camera, Color color) => Draw.Circle(AbsolutePosition, Radius, color, 4);
    }

    public partial class ColliderList : Collider {
        public Collider[] colliders;

        public ColliderList(params Collider[] colliders) {
            this.colliders = colliders;
        }

        public override float Width { get => colliders.Length == 0 ? 0f : colliders.Max(c => c.Right) - Left; set => throw new NotSupportedException(); }
        public override float Height { get => colliders.Length == 0 ? 0f : colliders.Max(c => c.Bottom) - Top; set => throw new NotSupportedException(); }
        public override float Left { get => colliders.Length == 0 ? 0f : colliders.Min(c => c.Left); set => throw new NotSupportedException(); }
        public override float Top { get => colliders.Length == 0 ? 0f : colliders.Min(c => c.Top); set => throw new NotSupportedException(); }

        public override Collider Clone() => new ColliderList(colliders.Select(c => c.Clone()).ToArray());

        internal override void Added(Entity entity) {
            Entity = entity;
            foreach (Collider collider in colliders)
                collider.Added(entity);
        }

        internal override void Removed() {
            Entity = null;
            foreach (Collider collider in colliders)
                collider.Removed();
        }

        internal override bool CollideRect(float left, float top, float right, float bottom) =>
            colliders.Any(c => c.CollideRect(left, top, right, bottom));
    }

    // A grid of solid cells (Level.SolidTiles.Grid); cells are read and written by index.
    public partial class Grid : Collider {
        public bool[,] Data;
        public float CellWidth, CellHeight;

        public Grid(int cellsX, int cellsY, float cellWidth, float cellHeight) {
            Data = new bool[cellsX, cellsY];
            CellWidth = cellWidth;
            CellHeight = cellHeight;
        }

        public int CellsX => Data.GetLength(0);
        public int CellsY => Data.GetLength(1);

        public bool this[int x, int y] {
            get => x >= 0 && y >= 0 && x < CellsX && y < CellsY && Data[x, y];
            set => Data[x, y] = value;
        }

        public override float Width { get => CellsX * CellWidth; set => throw new NotSupportedException(); }
        public override float Height { get => CellsY * CellHeight; set => throw new NotSupportedException(); }

        public override Collider Clone() => new Grid(CellsX, CellsY, CellWidth, CellHeight) { Data = (bool[,])Data.Clone(), Position = Position };

        internal override bool CollideRect(float left, float top, float right, float bottom) {
            int x0 = Math.Max(0, (int)Math.Floor((left - AbsoluteLeft) / CellWidth)), x1 = Math.Min(CellsX, (int)Math.Ceiling((right - AbsoluteLeft) / CellWidth));
            int y0 = Math.Max(0, (int)Math.Floor((top - AbsoluteTop) / CellHeight)), y1 = Math.Min(CellsY, (int)Math.Ceiling((bottom - AbsoluteTop) / CellHeight));
            for (int x = x0; x < x1; x++)
                for (int y = y0; y < y1; y++)
                    if (Data[x, y])
                        return true;
            return false;
        }
    }
}
