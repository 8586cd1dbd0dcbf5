/*
 * Drives the TAS debug code bundled in this assembly through reflection. Load and Unload run the
 * static methods marked with the TAS lifecycle attributes. Initialize runs the Initialize-marked
 * methods and detours each ModOnHook method onto its target in another mod. Load also hooks
 * Player.DebugRender, which Unload removes along with the detours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Monocle;

namespace Celeste.Mod.CelesteRanked.Replay.Playback;

/// <summary>
/// Loads debug features of the TAS module by invoking its lifecycle methods directly.
/// </summary>
internal static class TasHitboxes {
  private const BindingFlags AnyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

  public static void Load() {
    Invoke<TAS.Module.LoadAttribute>();
    On.Celeste.Player.DebugRender += HideRealPlayerInReplay;
  }

  /// <summary>
  /// Detours created by Initialize, held until Unload disposes and clears them.
  /// </summary>
  private static readonly List<MonoMod.RuntimeDetour.Hook> _modHooks = [];

  // Skips the real player's debug render while hitboxes are shown outside practice.
  private static void HideRealPlayerInReplay(On.Celeste.Player.orig_DebugRender orig, Player self, Camera camera) {
    if (TAS.Module.TasSettings.ShowHitboxes && !ReplayPlayer.InPractice) {
      return;
    }

    orig(self, camera);
  }

  public static void Initialize() {
    Invoke<TAS.Module.InitializeAttribute>();

    // Hook every method marked with ModOnHook onto its target in the other mod.
    foreach (MethodInfo method in Methods<TAS.Utils.ModOnHook>()) {
      TAS.Utils.ModOnHook attr = method.GetCustomAttribute<TAS.Utils.ModOnHook>()!;
      // Skips the orig delegate and self parameters of the MonoMod hook signature, so the
      // remaining types select the target overload.
      var parameterTypes = method.GetParameters().Skip(2).Select(p => p.ParameterType).ToArray();
      MethodInfo? target = TAS.ModInterop.ModUtils.GetMethod(attr.ModName, attr.TypeName, attr.MethodName, parameterTypes);
      // A target that can't be resolved is skipped without logging.
      if (target is not null) {
        _modHooks.Add(new MonoMod.RuntimeDetour.Hook(target, method));
      }
    }
  }

  public static void Unload() {
    On.Celeste.Player.DebugRender -= HideRealPlayerInReplay;
    Invoke<TAS.Module.UnloadAttribute>();
    foreach (MonoMod.RuntimeDetour.Hook hook in _modHooks) {
      hook.Dispose();
    }
    _modHooks.Clear();
  }

  private static IEnumerable<MethodInfo> Methods<T>() where T : Attribute {
    return typeof(TasHitboxes).Assembly
      .GetTypes()
      .Where(t => t.Namespace?.StartsWith("TAS", StringComparison.Ordinal) == true)
      .SelectMany(t => t.GetMethods(AnyStatic))
      .Where(m => m.GetCustomAttribute<T>() != null);
  }

  private static void Invoke<T>() where T : Attribute {
    foreach (MethodInfo method in Methods<T>()) {
      try {
        method.Invoke(null, null);
      } catch (Exception e) {
        // MethodInfo.Invoke wraps thrown exceptions in a TargetInvocationException, so the inner
        // message is preferred; logging lets the remaining methods still run.
        Logger.Log(LogLevel.Warn, "CelesteRanked", $"[TAS hitboxes] {method.DeclaringType?.Name}.{method.Name} failed: {e.InnerException?.Message ?? e.Message}");
      }
    }
  }
}
