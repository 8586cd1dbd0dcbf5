/*
 * Supports horizontally mirrored rooms by deciding whether the current room or an entity is
 * mirrored and negating X values and edges to match. Room caches the flag for the last LevelData
 * in static fields. The X and Neg helpers query the current scene on every call. Edge helpers swap
 * left and right, since negation reverses their order.
 */
using Celeste;
using Monocle;
using MonoMod.Utils;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked;

internal static class Mirror
{
    /// <summary>
    /// Cache for the last LevelData and its flag, reread only when a different LevelData reference
    /// arrives.
    /// </summary>
    private static LevelData _last;
    private static bool _lastMirrored;

    public static bool Room(Level level)
    {
        LevelData levelData = level?.Session?.LevelData;
        if (levelData is null)
        {
            return false;
        }
        if (levelData != _last)
        {
            _last = levelData;
            // The flag is read from dynamic data on the LevelData, and a missing value counts as
            // not mirrored.
            _lastMirrored = new DynData<LevelData>(levelData).Get<bool?>("RankedMirrored") ?? false;
        }
        return _lastMirrored;
    }

    public static bool Room()
    {
        // During loading the scene is a LevelLoader, so its Level is used instead.
        Level level = Engine.Scene as Level ?? (Engine.Scene as LevelLoader)?.Level;
        return Room(level);
    }

    public static bool Of(Entity entity)
    {
        // The presence of the key decides, not its value. The room flag is used only when
        // SourceData or Values is null.
        bool? hasMirrorKey = entity.SourceData?.Values?.ContainsKey("rankedMirrored");
        if (!hasMirrorKey.HasValue)
        {
            return Room(entity.Scene as Level);
        }
        return hasMirrorKey.GetValueOrDefault();
    }

    public static float X(float v)
    {
        if (Room())
        {
            return -v;
        }
        return v;
    }

    public static Vector2 X(Vector2 v)
    {
        if (Room())
        {
            return new Vector2(-v.X, v.Y);
        }
        return v;
    }

    public static int X(int v)
    {
        if (Room())
        {
            return -v;
        }
        return v;
    }

    public static float NegX(Entity e)
    {
        if (!Room())
        {
            return e.X;
        }
        return -e.X;
    }

    public static void SetNegX(Entity e, float v)
    {
        e.X = (Room() ? (0f - v) : v);
    }

    public static float NegCenterX(Entity e)
    {
        if (!Room())
        {
            return e.CenterX;
        }
        return -e.CenterX;
    }

    /// <summary>
    /// Negating swaps edges: an entity spanning 10 to 30 mirrors to -30 to -10, so its left is -30.
    /// </summary>
    public static float NegLeft(Entity e)
    {
        if (!Room())
        {
            return e.Left;
        }
        return -e.Right;
    }

    public static float NegRight(Entity e)
    {
        if (!Room())
        {
            return e.Right;
        }
        return -e.Left;
    }

    public static float NegCamLeft(Camera c)
    {
        if (!Room())
        {
            return c.Left;
        }
        return -c.Right;
    }

    public static float NegCamRight(Camera c)
    {
        if (!Room())
        {
            return c.Right;
        }
        return -c.Left;
    }

    public static int NegRectLeft(ref Rectangle r)
    {
        if (!Room())
        {
            return r.Left;
        }
        return -r.Right;
    }

    public static int NegRectRight(ref Rectangle r)
    {
        if (!Room())
        {
            return r.Right;
        }
        return -r.Left;
    }

    /// <summary>
    /// Mirrors unconditionally, without checking Room, so calling it twice restores the collider.
    /// Types other than those handled stay unchanged.
    /// </summary>
    public static void Collider(Collider collider)
    {
        switch (collider)
        {
            case Hitbox:
            {
                Hitbox hitbox = (Hitbox)collider;
                // A Hitbox position is its left edge: X 4 with Width 8 becomes -12, covering -12
                // to -4.
                hitbox.Position.X = -(hitbox.Position.X + hitbox.Width);
                break;
            }
            case Circle:
                ((Circle)collider).Position.X = -((Circle)collider).Position.X;
                break;
            case ColliderList:
            {
                foreach (Collider collider2 in ((ColliderList)collider).colliders)
                {
                    Collider(collider2);
                }
                break;
            }
        }
    }
}
