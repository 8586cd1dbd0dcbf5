namespace Celeste.Mod.CelesteRanked.Generation;

// A saved map cant be rebuilt with the rooms loaded now
public class BlueprintMismatch(string message) : GenerationError("can't rebuild this map: " + message);
