/*
 * Makes Celeste play as if left and right were swapped whenever `Mirror.Room` or `Mirror.Of`
 * reports a mirrored room. On hooks either defer to `orig` outside mirrored rooms or adjust its
 * result afterwards. IL hooks rewrite specific instructions so that positions, speeds and angles
 * pass through `Mirror` helpers or local helpers that check the mirror state when they run.
 * `UnloadRoomMirrorHooks` detaches these handlers. A separate set of methods clears the solid
 * tiles around the current room, re-adds edge bleed, and records each change so that
 * `RestoreIsolatedTiles` can undo it on the same grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.CelesteRanked;

#pragma warning disable BCP0001

public partial class CelesteRankedModule : EverestModule
{
    public override global::System.Type SettingsType => typeof(CelesteRankedModuleSettings);

    public static CelesteRankedModuleSettings Settings => (CelesteRankedModuleSettings) Instance._Settings;

    public override void CreateModMenuSection(TextMenu menu, bool inGame, FMOD.Studio.EventInstance snapshot)
    {
    }

    /// <summary>
    /// Detaches each handler. `MirrorWind` and `MirrorSandwichLava` are listed twice because each
    /// patches two methods. The stored `_mirrorHooks` are then disposed and the list is cleared, so
    /// a later load starts with an empty list.
    /// </summary>
    private void UnloadRoomMirrorHooks()
    {
        UnloadRoomMirrorEntityHooks();
        Everest.Events.Player.OnSpawn -= MirrorSpawnFacing;
        On.Celeste.Level.IsInBounds_Vector2_Vector2 -= MirrorTransitionEntry;
        IL.Celeste.Player.StarFlyUpdate -= MirrorFeatherTurn;
        On.Celeste.Player.DreamDashedIntoSolid -= MirrorDreamDashExit;
        On.Celeste.Player.WallJumpCheck -= MirrorWallJumpPriority;
        On.Celeste.Actor.TrySquishWiggle_CollisionData_int_int -= MirrorSquishWiggle;
        On.Celeste.TriggerSpikes.GetPlayerCollideIndex -= MirrorTriggerSpikesHit;
        On.Celeste.TriggerSpikes.UpSafeBlockCheck -= MirrorTriggerSpikesSafe;
        On.Celeste.Bumper.UpdatePosition -= MirrorBumperWobble;
        On.Celeste.RumbleTrigger.Awake -= MirrorRumbleWalls;
        On.Celeste.CrushBlock.CanActivate -= MirrorGiantKevin;
        On.Celeste.CrushBlock.Added -= MirrorGiantKevinFace;
        On.Celeste.CrushBlock.Attack -= MirrorGiantKevinLaunch;
        IL.Celeste.HeartGemDoor.Awake -= MirrorHeartDoor;
        IL.Celeste.WindController.Update -= MirrorWind;
        IL.Celeste.WindController.SnapWind -= MirrorWind;
        IL.Celeste.BadelineBoost.Update -= MirrorBadelineSkip;
        On.Celeste.BadelineBoost.Update -= MirrorBadelineEnd;
        IL.Celeste.SandwichLava.Awake -= MirrorSandwichLava;
        IL.Celeste.SandwichLava.Update -= MirrorSandwichLava;
        On.Celeste.Seeker.Update -= MirrorSeekerBounce;
        IL.Celeste.Seeker.IdleUpdate -= MirrorSeekerIdle;
        On.Celeste.Pathfinder.Find -= MirrorPathfinder;
        IL.Celeste.TempleGate.Awake -= XFlipLeftRight;
        foreach (var hook in _mirrorHooks) hook.Dispose();
        _mirrorHooks.Clear();
    }

    /// <summary>
    /// A `SpawnFacingTrigger` overlapping the player keeps control of facing. Otherwise, intros
    /// other than `None` and `WakeUp` face right when the player spawns left of the room center,
    /// and left in every other case. For example, with the center at X 160 and the player at X 40
    /// with a non-`None` intro, the player faces Right.
    /// </summary>
    private static void MirrorSpawnFacing(Player self)
    {
        if (self.Scene is not Level level || !Mirror.Room(level) ||
            self.CollideFirst<SpawnFacingTrigger>() != null)
            return;
        var intro = self.IntroType;
        bool rightSide = intro != Player.IntroTypes.None && intro != Player.IntroTypes.WakeUp &&
                         self.X < level.Bounds.Center.X;
        self.Facing = rightSide ? Facings.Right : Facings.Left;
    }

    /// <summary>
    /// Splits `dirPad` into its positive part (`px`, `py`) and its negative part (`nx`, `ny`). The
    /// positive part pads the left and top edges, and the negative part pads the right and bottom
    /// edges. The left edge uses a strict `&gt;` and the right edge uses `&lt;=`. For example, with
    /// bounds from 0 to 320 and zero pad, X 0 is out of bounds and X 320 is in.
    /// </summary>
    private static bool MirrorTransitionEntry(On.Celeste.Level.orig_IsInBounds_Vector2_Vector2 orig,
        Level self, Vector2 position, Vector2 dirPad)
    {
        if (!Mirror.Room(self))
            return orig(self, position, dirPad);
        float px = Math.Max(dirPad.X, 0f), nx = Math.Max(-dirPad.X, 0f);
        float py = Math.Max(dirPad.Y, 0f), ny = Math.Max(-dirPad.Y, 0f);
        var bounds = self.Bounds;
        return position.X > bounds.Left + px && position.X <= bounds.Right - nx &&
               position.Y >= bounds.Top + py && position.Y < bounds.Bottom - ny;
    }

    /// <summary>
    /// Two patch points, in order. The vector fed to the first `Calc.Angle` call is passed through
    /// `Mirror.X`. The next `Calc.RotateTowards` call is then retargeted to
    /// `RotateTowardsMirrored`, whose parameters match, so the stack is unchanged. If the first
    /// point is missing, the second is not attempted.
    /// </summary>
    private static void MirrorFeatherTurn(ILContext il)
    {
        var cursor = new ILCursor(il);
        if (!cursor.TryGotoNext(MoveType.Before, i => i.MatchCall(typeof(Calc), "Angle")))
        {
            MissingPatchPoint("MirrorFeatherTurn angle");
            return;
        }
        cursor.EmitDelegate<Func<Vector2, Vector2>>(Mirror.X);

        if (!cursor.TryGotoNext(MoveType.Before, i => i.MatchCall(typeof(Calc), "RotateTowards")))
        {
            MissingPatchPoint("MirrorFeatherTurn rotate");
            return;
        }
        cursor.Next!.Operand = il.Import(typeof(CelesteRankedModule)
            .GetMethod(nameof(RotateTowardsMirrored), BindingFlags.NonPublic | BindingFlags.Static)!);
    }

    /// <summary>
    /// Flips X, rotates in the unflipped frame, then flips the result back. This keeps the rotation
    /// consistent with the angle, which was taken from a mirrored vector. For example, with vec
    /// (3,0) the rotation starts from (-3,0), and the result's X is negated again.
    /// </summary>
    private static Vector2 RotateTowardsMirrored(Vector2 vec, float angle, float maxMove)
    {
        if (!Mirror.Room())
            return Calc.RotateTowards(vec, angle, maxMove);
        var rotated = Calc.RotateTowards(new Vector2(-vec.X, vec.Y), angle, maxMove);
        return new Vector2(-rotated.X, rotated.Y);
    }

    /// <summary>
    /// If the player does not overlap a `Solid`, returns false right away. Otherwise it tries 100
    /// diagonal offsets, 5×2×5×2, and no offset has a zero component. The loop order puts larger X
    /// distances outside, rightward before leftward, and upward before downward, so the first
    /// candidate is (1,-1). The player moves to the first free offset and the method returns false;
    /// true means none was free.
    /// </summary>
    private static bool MirrorDreamDashExit(On.Celeste.Player.orig_DreamDashedIntoSolid orig, Player self)
    {
        if (!Mirror.Room(self.Scene as Level))
            return orig(self);
        if (!self.CollideCheck<Solid>())
            return false;

        for (int distX = 1; distX <= 5; distX++)
        for (int dirX = 1; dirX >= -1; dirX -= 2)
        for (int distY = 1; distY <= 5; distY++)
        for (int dirY = -1; dirY <= 1; dirY += 2)
        {
            var offset = new Vector2(distX * dirX, distY * dirY);
            if (!self.CollideCheck<Solid>(self.Position + offset))
            {
                self.Position += offset;
                return false;
            }
        }
        return true;
    }

    private static bool MirrorWallJumpPriority(On.Celeste.Player.orig_WallJumpCheck orig, Player self, int dir)
    {
        if (!Mirror.Room(self.Scene as Level))
            return orig(self, dir);
        // Star fly (state 19) prefers -1 and every other state prefers 1. For the preferred side, the check
        // fails when the opposite side also allows a wall jump, so the opposite side wins.
        int preferred = self.StateMachine.State == Player.StStarFly ? -1 : 1;
        // Example outside star fly, where preferred is 1: for `dir` 1, if `orig(self, -1)` is true
        // the result is false; otherwise it is `orig(self, 1)`. For `dir` -1 the result is just
        // `orig(self, -1)`.
        return (dir != preferred || !orig(self, -dir)) && orig(self, dir);
    }

    /// <summary>
    /// The pusher is made collidable during the search so that it blocks candidate spots, and it is
    /// set non-collidable on both exits. The search tries around the current position first, then
    /// around `data.TargetPosition`. For each distance pair other than (0,0), it tries leftward
    /// before rightward and downward before upward. The first free spot becomes the new position.
    /// </summary>
    private static bool MirrorSquishWiggle(On.Celeste.Actor.orig_TrySquishWiggle_CollisionData_int_int orig,
        Actor self, CollisionData data, int wiggleX, int wiggleY)
    {
        if (!Mirror.Room(self.Scene as Level))
            return orig(self, data, wiggleX, wiggleY);
        data.Pusher.Collidable = true;
        foreach (var start in new[] { self.Position, data.TargetPosition })
        for (int distX = 0; distX <= wiggleX; distX++)
        for (int distY = 0; distY <= wiggleY; distY++)
        {
            if (distX == 0 && distY == 0)
                continue;
            for (int dirX = -1; dirX <= 1; dirX += 2)
            for (int dirY = 1; dirY >= -1; dirY -= 2)
            {
                var offset = new Vector2(distX * dirX, distY * dirY);
                if (!self.CollideCheck<Solid>(start + offset))
                {
                    self.Position = start + offset;
                    data.Pusher.Collidable = false;
                    return true;
                }
            }
        }
        data.Pusher.Collidable = false;
        return false;
    }

    /// <summary>
    /// True for spikes that point up or down, which lie in a row along X and are therefore affected
    /// by a horizontal flip.
    /// </summary>
    private static bool Horizontal(TriggerSpikes spikes) =>
        spikes.direction == TriggerSpikes.Directions.Up || spikes.direction == TriggerSpikes.Directions.Down;

    /// <summary>
    /// Spike indices are counted from the right edge in 4-pixel steps. Up spikes react only when
    /// `Speed.Y &gt;= 0`, and Down spikes only when it is `&lt;= 0`; otherwise both indices are -1.
    /// For example, with Right 100, 8 spikes, player Left 84 and Right 92: minIndex = 7 − 16/4 = 3,
    /// and maxIndex = 7 − 8/4 = 5.
    /// </summary>
    private static void MirrorTriggerSpikesHit(On.Celeste.TriggerSpikes.orig_GetPlayerCollideIndex orig,
        TriggerSpikes self, Player player, out int minIndex, out int maxIndex)
    {
        if (!Horizontal(self) || !Mirror.Of(self))
        {
            orig(self, player, out minIndex, out maxIndex);
            return;
        }
        minIndex = maxIndex = -1;
        bool rising = self.direction == TriggerSpikes.Directions.Up ? player.Speed.Y >= 0f : player.Speed.Y <= 0f;
        if (!rising)
            return;
        int last = self.spikes.Length - 1;
        minIndex = last - (int) ((self.Right - player.Left) / 4f);
        maxIndex = last - (int) ((self.Right - player.Right) / 4f);
    }

    /// <summary>
    /// The player's span is shifted by 8 pixels per unit of `Facing`'s integer value, then measured
    /// from the right edge in 4-pixel steps. A span entirely off either end returns false.
    /// Otherwise the span is clamped, and each distance is mapped back to the array index
    /// `count-1-index`. For example, with Right 100, count 8, facing 8 and the player at 84–92,
    /// first is 0 and last is 2, so spikes 7, 6 and 5 are checked for a full `Lerp`.
    /// </summary>
    private static bool MirrorTriggerSpikesSafe(On.Celeste.TriggerSpikes.orig_UpSafeBlockCheck orig,
        TriggerSpikes self, Player player)
    {
        if (!Horizontal(self) || !Mirror.Of(self))
            return orig(self, player);

        int count = self.spikes.Length;
        int facing = 8 * (int) player.Facing;
        int first = (int) ((self.Right - player.Right - facing) / 4f);
        int last = (int) ((self.Right - player.Left - facing) / 4f);
        if (last < 0 || first >= count)
            return false;
        first = Math.Max(first, 0);
        last = Math.Min(last, count - 1);
        for (int index = first; index <= last; index++)
        {
            if (self.spikes[count - 1 - index].Lerp >= 1f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Replaces `orig` entirely. The horizontal wobble is subtracted from the anchor instead of
    /// added, and the vertical motion is unchanged.
    /// </summary>
    private static void MirrorBumperWobble(On.Celeste.Bumper.orig_UpdatePosition orig, Bumper self)
    {
        if (!Mirror.Of(self))
        {
            orig(self);
            return;
        }
        self.Position = new Vector2(
            (float) (self.anchor.X - self.sine.Value * 3.0),
            (float) (self.anchor.Y + self.sine.ValueOverTwo * 2.0));
    }

    /// <summary>
    /// Each tracked wall is shifted right by its own width while `orig` runs. Anything `orig` reads
    /// from X therefore sees the wall's right edge where its left edge was. The list is snapshotted
    /// so the same walls are shifted back. The `finally` restores them even if `orig` throws.
    /// </summary>
    private static void MirrorRumbleWalls(On.Celeste.RumbleTrigger.orig_Awake orig, RumbleTrigger self, Scene scene)
    {
        if (!Mirror.Of(self))
        {
            orig(self, scene);
            return;
        }
        var walls = scene.Tracker.GetEntities<CrumbleWallOnRumble>().ToList();
        foreach (var wall in walls)
            wall.X += wall.Width;
        try
        {
            orig(self, scene);
        }
        finally
        {
            foreach (var wall in walls)
                wall.X -= wall.Width;
        }
    }

    private static bool MirrorGiantKevin(On.Celeste.CrushBlock.orig_CanActivate orig, CrushBlock self, Vector2 direction)
    {
        if (!self.giant || !Mirror.Of(self))
            return orig(self, direction);
        // Only leftward activation is allowed for giant blocks. Because `direction.X` is already
        // negative here, `canMoveHorizontally` must also be true.
        return direction.X < 0f && self.canActivate && self.crushDir != direction &&
               (direction.X == 0f || self.canMoveHorizontally) &&
               (direction.Y == 0f || self.canMoveVertically);
    }

    private static void MirrorGiantKevinFace(On.Celeste.CrushBlock.orig_Added orig, CrushBlock self, Scene scene)
    {
        // Runs after `orig`, so the flipped face scale overrides whatever `orig` set.
        orig(self, scene);
        if (self.giant && Mirror.Of(self))
            self.face.Scale.X = -1f;
    }

    private static void MirrorGiantKevinLaunch(On.Celeste.CrushBlock.orig_Attack orig, CrushBlock self, Vector2 direction)
    {
        orig(self, direction);
        // Only a "left" launch face is swapped; any other `nextFaceDirection` value is kept.
        if (self.giant && self.nextFaceDirection == "left" && Mirror.Of(self))
            self.nextFaceDirection = "right";
    }

    /// <summary>
    /// Scans for pairs of `get_X` reads on `Entity`. The second read must follow either a load of
    /// the `&lt;&gt;4__this` field or `ldarg.0`/`ldloc.1`, with an optional `dup`. The first read
    /// becomes `Mirror.NegX` and the second becomes `NegDoorLeftEdge`. Both are static calls that
    /// consume the same reference. Setting `i = j` skips past a patched pair. The first
    /// `Vector2.UnitX` read is also mirrored; if it is absent, nothing is reported.
    /// </summary>
    private static void MirrorHeartDoor(ILContext il)
    {
        static bool GetX(Instruction i) => i.MatchCall<Entity>("get_X") || i.MatchCallvirt<Entity>("get_X");

        var negX = il.Import(typeof(Mirror).GetMethod(nameof(Mirror.NegX))!);
        var negDoorLeft = il.Import(typeof(CelesteRankedModule)
            .GetMethod(nameof(NegDoorLeftEdge), BindingFlags.NonPublic | BindingFlags.Static)!);
        var instrs = il.Instrs;
        int count = 0;
        for (int i = 0; i < instrs.Count; i++)
        {
            if (!GetX(instrs[i]))
                continue;

            int j = i + 1;
            if (j + 1 < instrs.Count &&
                instrs[j].MatchLdarg(0) &&
                instrs[j + 1].MatchLdfld(out var classRef) &&
                classRef.Name == "<>4__this")
            {
                j += 2;
            }
            else if (j < instrs.Count && (instrs[j].MatchLdarg(0) || instrs[j].MatchLdloc(1)))
            {
                j++;
            }
            else
            {
                continue;
            }

            if (j < instrs.Count && instrs[j].OpCode == OpCodes.Dup)
                j++;
            if (j >= instrs.Count || !GetX(instrs[j]))
                continue;

            instrs[i].OpCode = OpCodes.Call;
            instrs[i].Operand = negX;
            instrs[j].OpCode = OpCodes.Call;
            instrs[j].Operand = negDoorLeft;
            count++;
            i = j;
        }
        if (count == 0)
            MissingPatchPoint("MirrorHeartDoor compare");

        var flipCursor = new ILCursor(il);
        if (flipCursor.TryGotoNext(MoveType.After, i => i.MatchCall(typeof(Vector2), "get_UnitX")))
            flipCursor.EmitDelegate<Func<Vector2, Vector2>>(Mirror.X);
    }

    /// <summary>
    /// In a mirrored room, returns the negated right edge. For example, X 100 with Size 40 gives
    /// -140. Outside a mirrored room it returns the plain X.
    /// </summary>
    private static float NegDoorLeftEdge(Entity door) =>
        Mirror.Room() ? -(door.X + ((HeartGemDoor) door).Size) : door.X;

    /// <summary>
    /// Every read of `targetSpeed` in the patched method is passed through `Mirror.X`. The same
    /// patch serves both `Update` and `SnapWind`.
    /// </summary>
    private static void MirrorWind(ILContext il)
    {
        var cursor = new ILCursor(il);
        int count = 0;
        while (cursor.TryGotoNext(MoveType.After, i => i.MatchLdfld<WindController>("targetSpeed")))
        {
            cursor.EmitDelegate<Func<Vector2, Vector2>>(Mirror.X);
            count++;
        }
        if (count == 0)
            MissingPatchPoint(nameof(MirrorWind));
    }

    /// <summary>
    /// Only the first 100f constant is used as an anchor. The float already on the stack just
    /// before that constant loads is paired with the boost and passed to `BadelineSkipAhead`.
    /// </summary>
    private static void MirrorBadelineSkip(ILContext il)
    {
        var cursor = new ILCursor(il);
        if (!cursor.TryGotoNext(MoveType.Before, i => i.MatchLdcR4(100f)))
        {
            MissingPatchPoint(nameof(MirrorBadelineSkip));
            return;
        }
        cursor.Emit(OpCodes.Ldarg_0);
        cursor.EmitDelegate(BadelineSkipAhead);
    }

    private static float BadelineSkipAhead(float ahead, BadelineBoost boost) =>
        Mirror.Of(boost) ? -ahead : ahead;

    /// <summary>
    /// After `orig`, a boost that is not travelling and sits at or left of the level's left bound
    /// removes itself in mirrored rooms.
    /// </summary>
    private static void MirrorBadelineEnd(On.Celeste.BadelineBoost.orig_Update orig, BadelineBoost self)
    {
        orig(self);
        if (self.travelling)
            return;
        if (self.Scene is Level level && Mirror.Of(self) && self.X <= level.Bounds.Left)
            self.RemoveSelf();
    }

    /// <summary>
    /// The result of the first `Math.Sign` call goes through `BadelineFacingSide`.
    /// </summary>
    private static void MirrorBadelineFacing(ILContext il)
    {
        var cursor = new ILCursor(il);
        if (!cursor.TryGotoNext(MoveType.After, i => i.MatchCall(typeof(Math), "Sign")))
        {
            MissingPatchPoint(nameof(MirrorBadelineFacing));
            return;
        }
        cursor.EmitDelegate(BadelineFacingSide);
    }

    /// <summary>
    /// A zero sign becomes 1 in a mirrored room; -1 and 1 pass through unchanged.
    /// </summary>
    private static int BadelineFacingSide(int side) => side == 0 && Mirror.Room() ? 1 : side;

    /// <summary>
    /// Matches the first `get_X` followed by a load of `startX`. The `get_X` becomes `Mirror.NegX`.
    /// The cursor then steps over that call, `ldarg.0` and `ldfld`, so that the loaded `startX` is
    /// passed through `Mirror.X`. This patch serves both `Awake` and `Update`.
    /// </summary>
    private static void MirrorSandwichLava(ILContext il)
    {
        var cursor = new ILCursor(il);
        if (!cursor.TryGotoNext(MoveType.Before,
            i => i.MatchCallvirt<Entity>("get_X"),
            i => i.MatchLdarg(0),
            i => i.MatchLdfld<SandwichLava>("startX")))
        {
            MissingPatchPoint(nameof(MirrorSandwichLava));
            return;
        }

        cursor.Next!.OpCode = OpCodes.Call;
        cursor.Next.Operand = il.Import(typeof(Mirror).GetMethod(nameof(Mirror.NegX))!);

        cursor.Index += 3;
        cursor.EmitDelegate<Func<float, float>>(Mirror.X);
    }

    /// <summary>
    /// Rewritten after every `orig` update. The X speed test comes first, so an attack moving up
    /// and left gets the 16-wide box spanning -6 to 10. An attack moving only upward spans -10 to
    /// 6. Every other state gets 12 wide at -6.
    /// </summary>
    private static void MirrorSeekerBounce(On.Celeste.Seeker.orig_Update orig, Seeker self)
    {
        orig(self);
        if (!Mirror.Of(self))
            return;

        var hitbox = self.bounceHitbox;
        if (self.State.State == Seeker.StAttack && self.Speed.X < 0f)
        {
            hitbox.Width = 16f;
            hitbox.Position.X = -6f;
        }
        else if (self.State.State == Seeker.StAttack && self.Speed.Y < 0f)
        {
            hitbox.Width = 16f;
            hitbox.Position.X = -10f;
        }
        else
        {
            hitbox.Width = 12f;
            hitbox.Position.X = -6f;
        }
    }

    /// <summary>
    /// Only the first read of `idleSineX.Value` is patched, and it is negated through
    /// `SeekerIdleSine` in mirrored rooms.
    /// </summary>
    private static void MirrorSeekerIdle(ILContext il)
    {
        var cursor = new ILCursor(il);
        if (!cursor.TryGotoNext(MoveType.After,
            i => i.MatchLdfld<Seeker>("idleSineX"),
            i => i.MatchCallvirt<SineWave>("get_Value")))
        {
            MissingPatchPoint(nameof(MirrorSeekerIdle));
            return;
        }
        cursor.Emit(OpCodes.Ldarg_0);
        cursor.EmitDelegate(SeekerIdleSine);
    }

    private static float SeekerIdleSine(float sine, Seeker seeker) => Mirror.Of(seeker) ? -sine : sine;

    private static bool MirrorPathfinder(On.Celeste.Pathfinder.orig_Find orig, Pathfinder self,
        ref List<Vector2> path, Vector2 from, Vector2 to, bool fewerTurns, bool logging)
    {
        if (!Mirror.Room(self.level))
            return orig(self, ref path, from, to, fewerTurns, logging);
        // Exchanges entries 0 and 2 of the static `directions` array for the duration of `orig`.
        // The `finally` swaps them back even if `orig` throws. Because the array is static, the
        // swap is visible to anything else that reads it during the call.
        var directions = Pathfinder.directions;
        (directions[0], directions[2]) = (directions[2], directions[0]);
        try
        {
            return orig(self, ref path, from, to, fewerTurns, logging);
        }
        finally
        {
            (directions[0], directions[2]) = (directions[2], directions[0]);
        }
    }

    /// <summary>
    /// Each `Entity.Left` or `Entity.Right` getter call becomes `Mirror.NegLeft` or
    /// `Mirror.NegRight`, chosen by the original getter name. A replaced instruction no longer
    /// matches, so the loop moves on to the next one.
    /// </summary>
    private static void XFlipLeftRight(ILContext il)
    {
        var negLeft = il.Import(typeof(Mirror).GetMethod(nameof(Mirror.NegLeft))!);
        var negRight = il.Import(typeof(Mirror).GetMethod(nameof(Mirror.NegRight))!);
        var cursor = new ILCursor(il);
        int count = 0;
        while (cursor.TryGotoNext(
            i => i.MatchCall<Entity>("get_Left") || i.MatchCallvirt<Entity>("get_Left") ||
                 i.MatchCall<Entity>("get_Right") || i.MatchCallvirt<Entity>("get_Right")))
        {
            bool left = ((MethodReference) cursor.Next!.Operand).Name == "get_Left";
            cursor.Next.OpCode = OpCodes.Call;
            cursor.Next.Operand = left ? negLeft : negRight;
            count++;
        }
        if (count == 0)
            MissingPatchPoint("XFlipLeftRight " + il.Method.Name);
    }

    /// <summary>
    /// Undoes changes only if the level still uses the grid that was isolated. The lists are
    /// cleared in every case, so records for another grid are dropped. Turned-on tiles are reset
    /// before turned-off tiles are restored. This matters because a tile cleared by isolation can
    /// later be filled by bleed. For example, such a tile goes false and then true, which is its
    /// original value.
    /// </summary>
    private static void RestoreIsolatedTiles(Level level)
    {
        var grid = level.SolidTiles?.Grid;
        if (grid != null && ReferenceEquals(_isolatedGrid, grid))
        {
            foreach (var point in _tilesTurnedOn)
                grid[point.X, point.Y] = false;
            foreach (var point in _tilesTurnedOff)
                grid[point.X, point.Y] = true;
        }
        _tilesTurnedOff.Clear();
        _tilesTurnedOn.Clear();
    }

    /// <summary>
    /// Returns without restoring anything when there is no grid or no `LevelData`. Otherwise it
    /// undoes any earlier isolation first, so each grid is isolated from its original state. Solid
    /// tiles in a ring of `IsolationRing` tiles around the room are then cleared. Room tile
    /// coordinates become grid cells by subtracting the map origin, and cells outside the grid are
    /// skipped.
    /// </summary>
    private static void IsolateRoomTiles(Level level)
    {
        var grid = level.SolidTiles?.Grid;
        if (grid == null || level.Session.LevelData == null)
            return;

        RestoreIsolatedTiles(level);
        _isolatedGrid = grid;

        var map = level.TileBounds;
        var room = level.Session.LevelData.TileBounds;
        for (int x = room.Left - IsolationRing; x < room.Right + IsolationRing; x++)
        for (int y = room.Top - IsolationRing; y < room.Bottom + IsolationRing; y++)
        {
            if (room.Contains(x, y))
                continue;
            int gridX = x - map.X, gridY = y - map.Y;
            if (gridX >= 0 && gridY >= 0 && gridX < grid.CellsX && gridY < grid.CellsY && grid[gridX, gridY])
            {
                grid[gridX, gridY] = false;
                _tilesTurnedOff.Add(new Point(gridX, gridY));
            }
        }
        ApplyOwnBleed(grid, map, room);
    }

    /// <summary>
    /// For each room column, solid top or bottom edge tiles are extended outward by `VanillaBleed`
    /// tiles. The row pass then covers the room plus `VanillaBleed + 1` rows beyond each end.
    /// Because of this, edge columns filled by the column pass also bleed sideways, which fills the
    /// corners. `Fill` records only cells it actually switched on, so restoring flips exactly
    /// those.
    /// </summary>
    private static void ApplyOwnBleed(Grid grid, Rectangle map, Rectangle room)
    {
        bool Solid(int x, int y)
        {
            int gridX = x - map.X, gridY = y - map.Y;
            return gridX >= 0 && gridY >= 0 && gridX < grid.CellsX && gridY < grid.CellsY && grid[gridX, gridY];
        }
        void Fill(int x, int y)
        {
            int gridX = x - map.X, gridY = y - map.Y;
            if (gridX < 0 || gridY < 0 || gridX >= grid.CellsX || gridY >= grid.CellsY || grid[gridX, gridY])
                return;
            grid[gridX, gridY] = true;
            _tilesTurnedOn.Add(new Point(gridX, gridY));
        }

        for (int x = room.Left; x < room.Right; x++)
        {
            bool top = Solid(x, room.Top);
            bool bottom = Solid(x, room.Bottom - 1);
            for (int i = 1; i <= VanillaBleed; i++)
            {
                if (top) Fill(x, room.Top - i);
                if (bottom) Fill(x, room.Bottom - 1 + i);
            }
        }
        for (int y = room.Top - VanillaBleed - 1; y < room.Bottom + VanillaBleed + 1; y++)
        {
            bool left = Solid(room.Left, y);
            bool right = Solid(room.Right - 1, y);
            for (int i = 1; i <= VanillaBleed; i++)
            {
                if (left) Fill(room.Left - i, y);
                if (right) Fill(room.Right - 1 + i, y);
            }
        }
    }
}
