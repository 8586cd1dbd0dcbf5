/*
 * Adjusts vanilla Celeste boss, Theo crystal, fake heart and Oshiro behaviour so these entities
 * act consistently in rooms flagged by Mirror, whose hooks negate X offsets, facings, wobble
 * directions and sprite scales. On hooks call the original directly when Mirror.Room or Mirror.Of
 * is false, and otherwise replace the original or correct its results. IL hooks pass matched
 * constants or calls through Mirror helpers, or swap calls for static methods here, and report an
 * unmatched pattern through MissingPatchPoint. LoadRoomMirrorHooks registers a further set of room
 * hooks through TrySetup and then chains to LoadRoomMirrorEntityHooks.
 */
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Mods;
using Celeste.Mod.CelesteRanked.UI;
using Celeste;
using Celeste.Mod;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Monocle;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Microsoft.Xna.Framework;
using System.Reflection;
using MonoMod.Utils;
using Mono.Cecil.Cil;

namespace Celeste.Mod.CelesteRanked;

public partial class CelesteRankedModule : EverestModule
{
    #region Boss
    private static void MirrorBossBounds(On.Celeste.Level.orig_EnforceBounds orig, Level self, Player player)
    {
        // Only the FinalBoss lock mode outside transitions in a mirrored room takes the custom
        // clamp below; every other case runs vanilla bounds unchanged.
        if (self.CameraLockMode != Level.CameraLockModes.FinalBoss || self.Transitioning || !Mirror.Room(self))
        {
            orig(self, player);
            return;
        }
        Rectangle b = self.Bounds;
        // The arithmetic cancels out to the visible camera window. With Left 0, Right 640 and
        // Camera.Left 100: axis 640, cameraLeft 220, cameraRight 420, cameraStart 100.
        int axis = b.Left + b.Right;
        int cameraLeft = (int)(axis - self.Camera.Left - 320f);
        int cameraRight = axis - cameraLeft;
        int cameraStart = axis - (cameraLeft + 320);
        if (player.Right > cameraRight)
        {
            player.Right = cameraRight;
            player.OnBoundsH();
        }
        // The left push applies only once the camera's left edge is more than 4 px inside the
        // room.
        if (player.Left < cameraStart && cameraStart > b.Left + 4)
        {
            player.Left = cameraStart;
            player.OnBoundsH();
        }
        // The original call runs under FinalBossNoY instead of FinalBoss, and the finally block
        // restores FinalBoss even if the original throws.
        self.CameraLockMode = Level.CameraLockModes.FinalBossNoY;
        try
        {
            orig(self, player);
        }
        finally
        {
            self.CameraLockMode = Level.CameraLockModes.FinalBoss;
        }
    }

    private static void MirrorBossFacing(On.Celeste.FinalBoss.orig_CreateBossSprite orig, FinalBoss self)
    {
        orig(self);
        if (Mirror.Of(self))
            self.facing = 1;
    }

    /// <summary>
    /// Each ldc.i4 -1 followed by a store to FinalBoss.facing gets the constant routed through
    /// Mirror.X, and _bossFacingTies counts the matches. Stepping back one instruction puts the
    /// emit between the constant and the store, and stepping forward afterwards resumes the search
    /// after the store.
    /// </summary>
    private static void MirrorBossFacingTie(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        while (c.TryGotoNext(MoveType.After,
            i => i.MatchLdcI4(-1), i => i.MatchStfld<FinalBoss>("facing")))
        {
            c.Index--;
            c.EmitDelegate<Func<int, int>>(Mirror.X);
            c.Index++;
            _bossFacingTies++;
        }
    }

    private static void MirrorBossBlockOrder(On.Celeste.FinalBoss.orig_Awake orig, FinalBoss self, Scene scene)
    {
        // Sorts by right edge, rightmost first. Rights of 100 and 200 give f-minus-e of 100, so
        // the 200 block comes first. Casting to int makes edges less than 1 px apart compare
        // equal.
        int VanillaOrder(Entity e, Entity f) => (int)(f.X + f.Width - (e.X + e.Width));
        orig(self, scene);
        if (!Mirror.Of(self))
            return;
        // Both lists are replaced with fresh tracker copies and re-sorted after the original
        // Awake, but only in mirrored rooms.
        self.fallingBlocks = scene.Tracker.GetEntitiesCopy<FallingBlock>();
        self.fallingBlocks.Sort(VanillaOrder);
        self.movingBlocks = scene.Tracker.GetEntitiesCopy<FinalBossMovingBlock>();
        self.movingBlocks.Sort(VanillaOrder);
    }

    private static void MirrorBossFallingBlocks(On.Celeste.FinalBoss.orig_TriggerFallingBlocks orig, FinalBoss self, float leftOfX)
    {
        if (!Mirror.Of(self))
        {
            orig(self, leftOfX);
            return;
        }
        List<Entity> blocks = self.fallingBlocks;
        // Blocks already removed from the scene are dropped from the front so they are not
        // triggered.
        while (blocks.Count > 0 && blocks[0].Scene == null)
            blocks.RemoveAt(0);
        int order = 0;
        // Because the list is ordered rightmost first, this triggers the blocks whose right edge
        // is past leftOfX and stops at the first one that is not. Each gets a staggered delay of
        // 0, 0.4, 0.8 seconds and so on.
        while (blocks.Count > 0 && blocks[0].Right > leftOfX)
        {
            FallingBlock block = (FallingBlock) blocks[0];
            block.StartShaking();
            block.Triggered = true;
            block.FallDelay = 0.4f * order;
            order++;
            blocks.RemoveAt(0);
        }
    }

    private static void MirrorBossShotWobble(On.Celeste.FinalBossShot.orig_InitSpeed orig, FinalBossShot self)
    {
        orig(self);
        // Negating perp mirrors the shot's sideways wobble. This uses the parameterless
        // Mirror.Room rather than the shot's own level.
        if (Mirror.Room())
            self.perp = -self.perp;
    }

    private static FinalBossBeam MirrorBossBeam(On.Celeste.FinalBossBeam.orig_Init orig, FinalBossBeam self, FinalBoss boss, Player target)
    {
        FinalBossBeam beam = orig(self, boss, target);
        // The correction applies only when the player's X equals the boss's X exactly and the boss
        // is mirrored; otherwise the original aim stands.
        if (target.X != boss.X || !Mirror.Of(boss))
            return beam;
        // Y grows downward, so yDir is 1 when the target is above the boss or no more than 16 px
        // below it.
        int yDir = target.Y <= boss.Y + 16 ? 1 : -1;
        self.angle = Calc.Angle(boss.BeamOrigin, target.Center);
        Vector2 pos = Calc.ClosestPointOnLine(boss.BeamOrigin, boss.BeamOrigin + Calc.AngleToVector(self.angle, 2000f), target.Center);
        // The aim point is pushed 100 px along the perpendicular of the boss-to-target line, on
        // the side chosen by yDir, before the angle is recomputed toward it.
        pos += Calc.SafeNormalize(Calc.Perpendicular(target.Center - boss.BeamOrigin), 100f) * yDir;
        self.angle = Calc.Angle(boss.BeamOrigin, pos);
        return beam;
    }
    #endregion

    #region Theo
    private static void MirrorTheoUpdate(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        // The first two Vector2.UnitX loads have their value routed through Mirror.X; a missing
        // one aborts all later patches in this method.
        for (int i = 0; i < 2; i++)
        {
            if (!c.TryGotoNext(MoveType.After, x => x.MatchCall<Vector2>("get_UnitX")))
            {
                MissingPatchPoint("MirrorTheoUpdate slide");
                return;
            }
            c.EmitDelegate<Func<Vector2, Vector2>>(Mirror.X);
        }
        EmitFlipAfter(il, "MirrorTheoUpdate slide right", x => x.MatchLdcR4(20f), c => c.EmitDelegate<Func<float, float>>(Mirror.X));
        EmitFlipAfter(il, "MirrorTheoUpdate slide left", x => x.MatchLdcR4(-20f), c => c.EmitDelegate<Func<float, float>>(Mirror.X));

        c.Index = 0;
        // The bounds block begins right after the discarded MoveV result.
        if (!c.TryGotoNext(MoveType.After,
            x => x.MatchCall<Actor>("MoveV"), x => x.OpCode == OpCodes.Pop))
        {
            MissingPatchPoint("MirrorTheoUpdate bounds start");
            return;
        }
        ILCursor exit = c.Clone();
        // The block ends at the ldarg.0 that starts the GetEntity<Player> call. That instruction
        // is labelled so a true result from MirroredTheoBounds branches over the vanilla bounds
        // code between the two points.
        if (!exit.TryGotoNext(MoveType.Before, x => x.MatchCallvirt(out var m) && m.Name == "GetEntity" &&
                m is Mono.Cecil.GenericInstanceMethod g && g.GenericArguments[0].Name == "Player") ||
            !exit.TryGotoPrev(MoveType.Before, x => x.MatchLdarg(0)))
        {
            MissingPatchPoint("MirrorTheoUpdate bounds end");
            return;
        }
        ILLabel skip = exit.MarkLabel();
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate(MirroredTheoBounds);
        c.Emit(OpCodes.Brtrue, skip);
    }

    /// <summary>
    /// Returns false outside mirrored rooms so the vanilla bounds code runs; in mirrored rooms it
    /// always returns true after applying its own rules.
    /// </summary>
    private static bool MirroredTheoBounds(TheoCrystal theo)
    {
        if (!Mirror.Room(theo.Level))
            return false;
        Rectangle mirrorBounds = TransitionAwareBounds(theo.Level, theo.Level.Bounds);
        // Only the first matching branch runs each frame. Past the left edge Theo drifts left at
        // 32 px/s and is removed once 8 px beyond it. At the right wall Theo is clamped and
        // bounced, so a Speed.X of 200 becomes -80.
        if (theo.Center.X < mirrorBounds.Left)
        {
            theo.MoveH(-32f * Engine.DeltaTime);
            if (theo.Right + 8f < mirrorBounds.Left)
                theo.RemoveSelf();
        }
        else if (theo.Right > mirrorBounds.Right)
        {
            theo.Right = mirrorBounds.Right;
            theo.Speed.X *= -0.4f;
        }
        else if (theo.Top < mirrorBounds.Top - 4)
        {
            theo.Top = mirrorBounds.Top + 4;
            theo.Speed.Y = 0f;
        }
        else if (theo.Bottom > mirrorBounds.Bottom && SaveData.Instance.Assists.Invincible)
        {
            theo.Bottom = mirrorBounds.Bottom;
            theo.Speed.Y = -300f;
            Audio.Play("event:/game/general/assist_screenbottom", theo.Position);
        }
        else if (theo.Top > mirrorBounds.Bottom)
            theo.Die();
        // This check runs after the chain. Within 10 px of the right edge Theo also drifts left at
        // 32 px/s.
        if (theo.X > mirrorBounds.Right - 10)
            theo.MoveH(-32f * Engine.DeltaTime);
        return true;
    }

    private static void MirrorTheoSpinner(On.Celeste.TheoCrystal.orig_HitSpinner orig, TheoCrystal self, Entity spinner)
    {
        // Only a spinner at exactly Theo's X in a mirrored room replaces vanilla handling; in that
        // case the original hit logic is not called at all.
        if (self.X != spinner.X || !Mirror.Room(self.Level))
        {
            orig(self, spinner);
            return;
        }
        // A Theo that is not held, is on the ground and is effectively still (speed, lift speed
        // and last-frame movement all under 0.01) is kicked to (-120, -30). Otherwise nothing
        // happens.
        if (!self.Hold.IsHeld && self.Speed.Length() < 0.01f &&
            self.LiftSpeed.Length() < 0.01f &&
            (self.previousPosition - self.ExactPosition).Length() < 0.01f && self.OnGround())
        {
            self.Speed.X = -120f;
            self.Speed.Y = -30f;
        }
    }

    private static void MirrorHoldingTheoGate(On.Celeste.TempleGate.orig_Awake orig, TempleGate self, Scene scene)
    {
        orig(self, scene);
        // Only HoldingTheo gates in mirrored rooms get their hitbox moved to X = -8 after Awake.
        if (self.Type == TempleGate.Types.HoldingTheo && Mirror.Of(self))
            self.Hitbox.Position.X = -8f;
    }

    private static void MirrorHoldingTheoKill(ILContext il)
    {
        // The 8f constant in the method is routed through Mirror.X.
        EmitFlipAfter(il, "MirrorHoldingTheoKill", x => x.MatchLdcR4(8f), c => c.EmitDelegate<Func<float, float>>(Mirror.X));
    }
    #endregion

    #region Pickups And Hazards
    private static void MirrorFakeHeartAwake(ILContext il)
    {
        NegXPairs(il);
        EmitFlipAfter(il, "MirrorFakeHeartAwake wall", x => x.MatchLdcR4(160f),
            c => c.EmitDelegate(FakeHeartWallOffset));
    }

    private static float FakeHeartWallOffset(float offset)
    {
        // Mirrors the offset and shifts it by 8 more in mirrored rooms, so 160 becomes -168;
        // unmirrored rooms keep 160.
        return Mirror.Room() ? -(offset + 8f) : offset;
    }

    private static void MirrorFakeHeartFacing(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        // Only the first store of 1 into Player.Facing is patched, with the constant routed
        // through Mirror.X.
        if (!c.TryGotoNext(MoveType.After, x => x.MatchLdcI4(1), x => x.MatchStfld<Player>("Facing")))
        {
            MissingPatchPoint("MirrorFakeHeartFacing");
            return;
        }
        c.Index--;
        c.EmitDelegate<Func<int, int>>(Mirror.X);
    }

    private static void MirrorFakeHeartStep(ILContext il)
    {
        EmitFlipAfter(il, "MirrorFakeHeartStep check", x => x.MatchLdcR4(12f), c => c.EmitDelegate<Func<float, float>>(Mirror.X));
        // Both the 12f check distance and the integer 10 step go through Mirror.X.
        EmitFlipAfter(il, "MirrorFakeHeartStep walk", x => x.MatchLdcI4(10), c => c.EmitDelegate<Func<int, int>>(Mirror.X));
    }

    private static void MirrorOshiroRespawnHitbox(ILContext il)
    {
        EmitFlipAfter(il, "MirrorOshiroRespawnHitbox", x => x.MatchLdcR4(-48f), c => c.EmitDelegate<Func<float, float>>(Mirror.X));
    }

    private static void MirrorOshiroColliders(On.Celeste.AngryOshiro.orig_Added orig, AngryOshiro self, Scene scene)
    {
        orig(self, scene);
        // Main and bounce colliders are mirrored after Added, and the collider's target X is
        // negated so it stays consistent with them.
        if (!Mirror.Room(scene as Level))
            return;
        Mirror.Collider(self.Collider);
        self.colliderTargetPosition.X = -self.colliderTargetPosition.X;
        Mirror.Collider(self.bounceCollider.Collider);
    }

    private static void MirrorOshiroSpawn(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        if (!c.TryGotoNext(MoveType.Before, x => x.MatchCall<Rectangle>("get_Left")))
        {
            MissingPatchPoint("MirrorOshiroSpawn");
            return;
        }
        // Rectangle is a struct, so get_Left receives a reference to it. Swapping the operand for
        // a static method taking ref Rectangle keeps the stack shape, and only the first get_Left
        // is redirected.
        c.Next.Operand = il.Import(typeof(CelesteRankedModule).GetMethod("OshiroSpawnEdge", BindingFlags.NonPublic | BindingFlags.Static));
    }

    private static int OshiroSpawnEdge(ref Rectangle bounds)
    {
        // Mirrored rooms spawn Oshiro 64 px past the right edge instead of at the left edge.
        return Mirror.Room() ? bounds.Right + 64 : bounds.Left;
    }

    private static void MirrorOshiroLightning(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        if (!c.TryGotoNext(MoveType.Before, x => x.MatchCallvirt<Camera>("get_Left")))
        {
            MissingPatchPoint("MirrorOshiroLightning");
            return;
        }
        // A static method cannot be a callvirt target, so the opcode becomes call; the Camera
        // instance already on the stack becomes its argument.
        c.Next.OpCode = OpCodes.Call;
        c.Next.Operand = il.Import(typeof(CelesteRankedModule).GetMethod("OshiroLightningEdge", BindingFlags.NonPublic | BindingFlags.Static));
    }

    private static float OshiroLightningEdge(Camera camera)
    {
        return Mirror.Room() ? camera.Right + 4f : camera.Left;
    }

    /// <summary>
    /// Negating Scale.X twice restores the exact value, and the finally block puts it back even if
    /// rendering throws.
    /// </summary>
    private static void MirrorOshiroSprite(On.Celeste.AngryOshiro.orig_Render orig, AngryOshiro self)
    {
        if (!Mirror.Room(self.Scene as Level))
        {
            orig(self);
            return;
        }
        self.Sprite.Scale.X = -self.Sprite.Scale.X;
        self.lightning.Scale.X = -self.lightning.Scale.X;
        try
        {
            orig(self);
        }
        finally
        {
            self.Sprite.Scale.X = -self.Sprite.Scale.X;
            self.lightning.Scale.X = -self.lightning.Scale.X;
        }
    }
    #endregion

    #region Loader
    /// <summary>
    /// TrySetup receives a label with each registration. Coroutine methods are hooked through
    /// GetStateMachineTarget because their bodies live in the state machine, and those ILHook
    /// objects are kept in _mirrorHooks.
    /// </summary>
    private void LoadRoomMirrorHooks()
    {
        TrySetup("Mirror spawn facing", () => Everest.Events.Player.OnSpawn += MirrorSpawnFacing);
        TrySetup("Mirror transition entry", () => On.Celeste.Level.IsInBounds_Vector2_Vector2 += MirrorTransitionEntry);
        TrySetup("Mirror feather turn", () => IL.Celeste.Player.StarFlyUpdate += MirrorFeatherTurn);
        TrySetup("Mirror dream dash exit", () => On.Celeste.Player.DreamDashedIntoSolid += MirrorDreamDashExit);
        TrySetup("Mirror wall jump priority", () => On.Celeste.Player.WallJumpCheck += MirrorWallJumpPriority);
        TrySetup("Mirror squish wiggle", () => On.Celeste.Actor.TrySquishWiggle_CollisionData_int_int += MirrorSquishWiggle);
        TrySetup("Mirror trigger spikes hit", () => On.Celeste.TriggerSpikes.GetPlayerCollideIndex += MirrorTriggerSpikesHit);
        TrySetup("Mirror trigger spikes safe", () => On.Celeste.TriggerSpikes.UpSafeBlockCheck += MirrorTriggerSpikesSafe);
        TrySetup("Mirror bumper wobble", () => On.Celeste.Bumper.UpdatePosition += MirrorBumperWobble);
        TrySetup("Mirror rumble walls", () => On.Celeste.RumbleTrigger.Awake += MirrorRumbleWalls);
        TrySetup("Mirror giant kevin", () => On.Celeste.CrushBlock.CanActivate += MirrorGiantKevin);
        TrySetup("Mirror giant kevin face", () => On.Celeste.CrushBlock.Added += MirrorGiantKevinFace);
        TrySetup("Mirror giant kevin launch", () => On.Celeste.CrushBlock.Attack += MirrorGiantKevinLaunch);
        TrySetup("Mirror heart door awake", () => IL.Celeste.HeartGemDoor.Awake += MirrorHeartDoor);
        TrySetup("Mirror heart door routine", () => _mirrorHooks.Add(new ILHook(typeof(HeartGemDoor).GetMethod("Routine",
            BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(), MirrorHeartDoor)));
        // The same IL manipulator is applied to more than one method here, as with sandwich lava,
        // heart door and temple gate, so its patterns must match each target.
        TrySetup("Mirror wind update", () => IL.Celeste.WindController.Update += MirrorWind);
        TrySetup("Mirror wind snap", () => IL.Celeste.WindController.SnapWind += MirrorWind);
        TrySetup("Mirror badeline skip", () => IL.Celeste.BadelineBoost.Update += MirrorBadelineSkip);
        TrySetup("Mirror badeline end", () => On.Celeste.BadelineBoost.Update += MirrorBadelineEnd);
        TrySetup("Mirror badeline facing", () => _mirrorHooks.Add(new ILHook(typeof(BadelineBoost).GetMethod("BoostRoutine",
            BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(), MirrorBadelineFacing)));
        TrySetup("Mirror sandwich lava awake", () => IL.Celeste.SandwichLava.Awake += MirrorSandwichLava);
        TrySetup("Mirror sandwich lava update", () => IL.Celeste.SandwichLava.Update += MirrorSandwichLava);
        TrySetup("Mirror seeker bounce", () => On.Celeste.Seeker.Update += MirrorSeekerBounce);
        TrySetup("Mirror seeker idle", () => IL.Celeste.Seeker.IdleUpdate += MirrorSeekerIdle);
        TrySetup("Mirror pathfinder", () => On.Celeste.Pathfinder.Find += MirrorPathfinder);
        TrySetup("Mirror temple gate awake", () => IL.Celeste.TempleGate.Awake += XFlipLeftRight);
        TrySetup("Mirror temple gate close", () => _mirrorHooks.Add(new ILHook(typeof(TempleGate).GetMethod("CloseBehindPlayer",
            BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(), XFlipLeftRight)));
        // Entity-level mirror hooks are loaded after these room hooks.
        LoadRoomMirrorEntityHooks();
    }
    #endregion
}
