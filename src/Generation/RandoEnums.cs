using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked.Generation;

/// <summary>
/// How hard a move is, and how hard a map may get. D1..D18 is the normal scale, Impossible caps it;
/// ExtremeHardest caps the scale above it.
/// </summary>
public enum Difficulty
{
    D1, D2, D3, D4, D5, D6, D7, D8, D9, D10, D11, D12, D13, D14, D15, D16, D17, D18,
    Impossible,
    ExtremeHardest,
}

public enum NumDashes { Zero = 0, One = 1, Two = 2 }

/// <summary>How many rooms a map has.</summary>
public enum MapLength { Short, Medium }

/// <summary>How many of the free collectable spots get a strawberry.</summary>
public enum StrawberryDensity { None, Low }

public enum ScreenDirection { Up, Down, Left, Right }

public static class ScreenDirectionExt
{
    public static Vector2 Unit(this ScreenDirection dir) => dir switch
    {
        ScreenDirection.Up => -Vector2.UnitY,
        ScreenDirection.Down => Vector2.UnitY,
        ScreenDirection.Left => -Vector2.UnitX,
        _ => Vector2.UnitX,
    };

    internal static ScreenDirection Opposite(this ScreenDirection dir) => dir switch
    {
        ScreenDirection.Up => ScreenDirection.Down,
        ScreenDirection.Down => ScreenDirection.Up,
        ScreenDirection.Left => ScreenDirection.Right,
        _ => ScreenDirection.Left,
    };
}

/// <summary>What the generator puts on a collectable spot. Saved as a byte in blueprints.</summary>
public enum LinkedCollectable : byte { Strawberry, Key }

/// <summary>A flag's state while checking what can be reached: Both means either state may hold.</summary>
public enum FlagState { Unset, Set, Both }

/// <summary>Thrown when the pool can't fill a map.</summary>
public class GenerationError(string message) : System.Exception(message);

/// <summary>Thrown when the map pool left by the exclusions can't fill a map; starts the vanilla-pool retry.</summary>
public class PoolExhaustedError(string message) : GenerationError(message);
