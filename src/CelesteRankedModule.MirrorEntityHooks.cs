/*
 * Makes fling birds, the final boss, Theo's crystal, temple gates, the fake heart and angry Oshiro
 * behave horizontally mirrored by patching their game methods. Loading installs IL rewrites that
 * either swap X-related calls for static Mirror replacements or pipe a just-pushed constant or
 * result through a Mirror delegate, plus On hooks that wrap the original method. A shared
 * EmitFlipAfter helper and MissingPatchPoint reporting cover cases where an expected instruction
 * pattern is absent. Runtime helpers such as FlingBirdZoomClamp and BossCameraLimit check
 * Mirror.Room at call time and return the vanilla result when it is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteRanked;
using Microsoft.Xna.Framework;
using Monocle;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;

namespace Celeste.Mod.CelesteRanked {
    public partial class CelesteRankedModule : EverestModule {
        /// <summary>
        /// Each hook is registered through TrySetup under a label. Hooks on compiler-generated
        /// lambdas or coroutine bodies are built as ILHook objects and kept in _mirrorHooks rather
        /// than attached through the IL./On. events.
        /// </summary>
        private void LoadRoomMirrorEntityHooks() {
            // Targets the first method in the nested "<>c" type whose name starts with "<Awake>",
            // a lambda declared inside FlingBird.Awake. First throws InvalidOperationException if
            // there is none.
            TrySetup("Mirror fling bird order", () => _mirrorHooks.Add(new ILHook(typeof(FlingBird).GetNestedType("<>c", BindingFlags.NonPublic).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).First(m => m.Name.StartsWith("<Awake>")), MirrorFlingBirdOrder)));
            TrySetup("Mirror fling bird awake", () => IL.Celeste.FlingBird.Awake += NegXPairs);
            TrySetup("Mirror fling bird update", () => IL.Celeste.FlingBird.Update += NegXPairs);
            // GetStateMachineTarget resolves the iterator's MoveNext, so the patch applies to the
            // coroutine body rather than to the stub that creates it.
            TrySetup("Mirror fling bird throw", () => _mirrorHooks.Add(new ILHook(typeof(FlingBird).GetMethod("DoFlingRoutine", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(), MirrorFlingBirdThrow)));
            TrySetup("Mirror fling launch", () => IL.Celeste.Player.FinishFlingBird += MirrorFlingLaunch);
            TrySetup("Mirror fling bird wait edge", () => IL.Celeste.FlingBird.Update += MirrorFlingBirdWaitEdge);
            TrySetup("Mirror fling bird leave", () => _mirrorHooks.Add(new ILHook(typeof(FlingBird).GetMethod("LeaveRoutine", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(), MirrorFlingBirdLeave)));
            TrySetup("Mirror fling bird sprite", () => On.Celeste.FlingBird.Render += MirrorFlingBirdSprite);
            TrySetup("Mirror boss camera lock", () => _mirrorHooks.Add(new ILHook(typeof(Player).GetProperty("CameraTarget").GetGetMethod(), MirrorBossCameraLock)));
            TrySetup("Mirror boss bounds", () => On.Celeste.Level.EnforceBounds += MirrorBossBounds);
            TrySetup("Mirror boss facing", () => On.Celeste.FinalBoss.CreateBossSprite += MirrorBossFacing);
            TrySetup("Mirror boss push", () => _mirrorHooks.Add(new ILHook(typeof(FinalBoss).GetMethod("orig_PushPlayer", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public), FlipMinusOne)));
            TrySetup("Mirror boss move facing", () => {
                // Collects every lambda across all nested types whose name starts with
                // "<MoveSequence>". The counter is reset first, so a value still at zero after all
                // hooks are applied is reported as a missing patch point.
                var ties = typeof(FinalBoss).GetNestedTypes(BindingFlags.NonPublic).SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)).Where(m => m.Name.StartsWith("<MoveSequence>")).ToList();
                _bossFacingTies = 0;
                foreach (MethodInfo m in ties)
                    _mirrorHooks.Add(new ILHook(m, MirrorBossFacingTie));
                if (_bossFacingTies == 0) MissingPatchPoint(nameof(MirrorBossFacingTie));
            });
            TrySetup("Mirror boss block order", () => On.Celeste.FinalBoss.Awake += MirrorBossBlockOrder);
            TrySetup("Mirror boss falling blocks", () => On.Celeste.FinalBoss.TriggerFallingBlocks += MirrorBossFallingBlocks);
            TrySetup("Mirror boss shot wobble", () => On.Celeste.FinalBossShot.InitSpeed += MirrorBossShotWobble);
            TrySetup("Mirror boss beam", () => On.Celeste.FinalBossBeam.Init += MirrorBossBeam);
            TrySetup("Mirror theo", () => IL.Celeste.TheoCrystal.Update += MirrorTheoUpdate);
            TrySetup("Mirror theo spinner", () => On.Celeste.TheoCrystal.HitSpinner += MirrorTheoSpinner);
            TrySetup("Mirror theo gate hitbox", () => On.Celeste.TempleGate.Awake += MirrorHoldingTheoGate);
            TrySetup("Mirror theo gate kill", () => IL.Celeste.TempleGate.Update += MirrorHoldingTheoKill);
            TrySetup("Mirror theo gate close", () => _mirrorHooks.Add(new ILHook(typeof(TempleGate).GetMethod("CloseBehindPlayerAndTheo", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(), XFlipLeftRight)));
            TrySetup("Mirror fake heart awake", () => IL.Celeste.HeartGem.Awake += MirrorFakeHeartAwake);
            TrySetup("Mirror fake heart facing", () => _mirrorHooks.Add(new ILHook(typeof(HeartGem).GetMethod("DoFakeRoutineWithBird", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(), MirrorFakeHeartFacing)));
            TrySetup("Mirror fake heart step", () => _mirrorHooks.Add(new ILHook(typeof(HeartGem).GetMethod("PlayerStepForward", BindingFlags.NonPublic | BindingFlags.Instance).GetStateMachineTarget(), MirrorFakeHeartStep)));
            TrySetup("Mirror oshiro", () => {
                // Combines the named methods in OshiroXMethods with any constructor lambdas
                // ("<.ctor>"); every one of them gets the full X rewrite.
                IEnumerable<MethodInfo> methods = OshiroXMethods.Select(name => typeof(AngryOshiro).GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)).Concat(typeof(AngryOshiro).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance).Where(m => m.Name.StartsWith("<.ctor>")));
                foreach (MethodInfo m in methods)
                    _mirrorHooks.Add(new ILHook(m, XFlipAll));
            });
            TrySetup("Mirror oshiro respawn hitbox", () => IL.Celeste.AngryOshiro.ChaseUpdate += MirrorOshiroRespawnHitbox);
            TrySetup("Mirror oshiro colliders", () => On.Celeste.AngryOshiro.Added += MirrorOshiroColliders);
            TrySetup("Mirror oshiro trigger", () => IL.Celeste.OshiroTrigger.OnEnter += MirrorOshiroSpawn);
            TrySetup("Mirror oshiro lightning", () => IL.Celeste.AngryOshiro.Render += MirrorOshiroLightning);
            TrySetup("Mirror oshiro sprite", () => On.Celeste.AngryOshiro.Render += MirrorOshiroSprite);
        }

        /// <summary>
        /// Detaches only the event-based IL and On hooks that LoadRoomMirrorEntityHooks attached.
        /// </summary>
        private void UnloadRoomMirrorEntityHooks() {
            IL.Celeste.FlingBird.Awake -= NegXPairs;
            IL.Celeste.FlingBird.Update -= NegXPairs;
            IL.Celeste.Player.FinishFlingBird -= MirrorFlingLaunch;
            IL.Celeste.FlingBird.Update -= MirrorFlingBirdWaitEdge;
            On.Celeste.FlingBird.Render -= MirrorFlingBirdSprite;
            On.Celeste.Level.EnforceBounds -= MirrorBossBounds;
            On.Celeste.FinalBoss.CreateBossSprite -= MirrorBossFacing;
            On.Celeste.FinalBoss.Awake -= MirrorBossBlockOrder;
            On.Celeste.FinalBoss.TriggerFallingBlocks -= MirrorBossFallingBlocks;
            On.Celeste.FinalBossShot.InitSpeed -= MirrorBossShotWobble;
            On.Celeste.FinalBossBeam.Init -= MirrorBossBeam;
            IL.Celeste.TheoCrystal.Update -= MirrorTheoUpdate;
            On.Celeste.TheoCrystal.HitSpinner -= MirrorTheoSpinner;
            On.Celeste.TempleGate.Awake -= MirrorHoldingTheoGate;
            IL.Celeste.TempleGate.Update -= MirrorHoldingTheoKill;
            IL.Celeste.HeartGem.Awake -= MirrorFakeHeartAwake;
            IL.Celeste.AngryOshiro.ChaseUpdate -= MirrorOshiroRespawnHitbox;
            On.Celeste.AngryOshiro.Added -= MirrorOshiroColliders;
            IL.Celeste.OshiroTrigger.OnEnter -= MirrorOshiroSpawn;
            IL.Celeste.AngryOshiro.Render -= MirrorOshiroLightning;
            On.Celeste.AngryOshiro.Render -= MirrorOshiroSprite;
        }

        /// <summary>
        /// Accepts both call and callvirt forms, since either may be emitted for Entity.get_X.
        /// </summary>
        private static bool IsGetX(Instruction i) {
            return i.MatchCall<Entity>("get_X") || i.MatchCallvirt<Entity>("get_X");
        }

        /// <summary>
        /// Looks for the triple get_X, ldarg.0, get_X and turns both reads into static calls to
        /// Mirror.NegX. The entity reference already on the stack becomes NegX's argument, so the
        /// stack shape is unchanged. After a match at 10–12, i += 2 plus the loop's ++ resumes at
        /// 13, so triples never overlap.
        /// </summary>
        private static void NegXPairs(ILContext il) {
            MethodReference negX = il.Import(typeof(Mirror).GetMethod("NegX"));
            Mono.Collections.Generic.Collection<Instruction> instrs = il.Instrs;
            int count = 0;
            for (int i = 0; i + 2 < instrs.Count; i++) {
                if (!IsGetX(instrs[i]) || !instrs[i + 1].MatchLdarg(0) || !IsGetX(instrs[i + 2])) continue;
                instrs[i].OpCode = OpCodes.Call;
                instrs[i].Operand = negX;
                instrs[i + 2].OpCode = OpCodes.Call;
                instrs[i + 2].Operand = negX;
                ++count;
                i += 2;
            }
            if (count == 0) MissingPatchPoint(nameof(NegXPairs) + " " + il.Method.Name);
        }

        private static void XFlipAll(ILContext il) {
            // Keys are "DeclaringType.FullName::Name", the same form the lookup below builds from
            // each call operand.
            Dictionary<string, MethodReference> map = new Dictionary<string, MethodReference>() {
                ["Monocle.Entity::get_X"] = Ref("NegX"),
                ["Monocle.Entity::set_X"] = Ref("SetNegX"),
                ["Monocle.Entity::get_CenterX"] = Ref("NegCenterX"),
                ["Monocle.Entity::get_Left"] = Ref("NegLeft"),
                ["Monocle.Entity::get_Right"] = Ref("NegRight"),
                ["Monocle.Camera::get_Left"] = Ref("NegCamLeft"),
                ["Monocle.Camera::get_Right"] = Ref("NegCamRight"),
                ["Microsoft.Xna.Framework.Rectangle::get_Left"] = Ref("NegRectLeft"),
                ["Microsoft.Xna.Framework.Rectangle::get_Right"] = Ref("NegRectRight")
            };
            int count = 0;
            foreach (Instruction i in il.Instrs) {
                if (i.OpCode != OpCodes.Call && i.OpCode != OpCodes.Callvirt) continue;
                if (!(i.Operand is MethodReference mr)) continue;
                if (map.TryGetValue(mr.DeclaringType.FullName + "::" + mr.Name, out MethodReference repl)) {
                    // Callvirt is changed to call because the replacements are static methods.
                    i.OpCode = OpCodes.Call;
                    i.Operand = repl;
                    ++count;
                }
            }
            // Constructor lambdas are exempt, because they may legitimately contain none of the
            // mapped calls.
            if (count == 0 && !il.Method.Name.Contains("<.ctor>")) MissingPatchPoint(nameof(XFlipAll) + " " + il.Method.Name);

            // Imports the named Mirror method into the module being patched, so it can serve as a
            // call operand.
            MethodReference Ref(string name) => il.Import(typeof(Mirror).GetMethod(name));
        }

        /// <summary>
        /// Only the first match is handled. Because the cursor sits after it, the emitted code
        /// receives the value that instruction just pushed.
        /// </summary>
        private static void EmitFlipAfter(ILContext il, string what, Func<Instruction, bool> match, Action<ILCursor> emit) {
            ILCursor c = new ILCursor(il);
            if (!c.TryGotoNext(MoveType.After, new Func<Instruction, bool>[] { match })) {
                MissingPatchPoint(what);
                return;
            }
            emit(c);
        }

        private static void FlipMinusOne(ILContext il) {
            // Only the first ldc.i4 -1 in the method is passed through Mirror.X.
            EmitFlipAfter(il, nameof(FlipMinusOne) + " " + il.Method.Name, i => i.MatchLdcI4(-1), c => c.EmitDelegate<Func<int, int>>(Mirror.X));
        }

        private static void MirrorFlingBirdOrder(ILContext il) {
            // Passes the int result of the first Math.Sign call through Mirror.X.
            EmitFlipAfter(il, nameof(MirrorFlingBirdOrder), i => i.MatchCall(typeof(Math), "Sign"), c => c.EmitDelegate<Func<int, int>>(Mirror.X));
        }

        private static void MirrorFlingBirdThrow(ILContext il) {
            ILCursor c = new ILCursor(il);
            // Only the operand changes. FlingBirdZoomClamp has the same (float, float, float) →
            // float shape, so the existing arguments feed it directly.
            if (c.TryGotoNext(new Func<Instruction, bool>[] { i => i.MatchCall(typeof(Calc), nameof(Calc.Clamp)) }))
                c.Next.Operand = il.Import(typeof(CelesteRankedModule).GetMethod(nameof(FlingBirdZoomClamp), BindingFlags.Static | BindingFlags.NonPublic));
            else MissingPatchPoint(nameof(MirrorFlingBirdThrow) + " zoom");
            // Each EmitFlipAfter builds a fresh cursor from the method start, so these two
            // searches do not depend on where the Clamp search stopped.
            EmitFlipAfter(il, nameof(MirrorFlingBirdThrow) + " windup", i => i.MatchLdcR4(-140), c => c.EmitDelegate<Func<float, float>>(Mirror.X));
            EmitFlipAfter(il, nameof(MirrorFlingBirdThrow) + " speed", i => i.MatchLdsfld(typeof(FlingBird), nameof(FlingBird.FlingSpeed)), c => c.EmitDelegate<Func<Vector2, Vector2>>(Mirror.X));
        }

        private static float FlingBirdZoomClamp(float x, float min, float max) {
            // Mirrored, it clamps the distance from 320 instead. With x 300, min 32 and max 160:
            // vanilla gives 160, while mirrored gives 320 − Clamp(20, 32, 160) = 288.
            return !Mirror.Room() ? Calc.Clamp(x, min, max) : 320f - Calc.Clamp(320f - x, min, max);
        }

        // Edge: box past right edge is offscreen for mirrored bird.
        private static void MirrorFlingBirdWaitEdge(ILContext il) {
            // Finds the first Rectangle.get_Right, then walks back to the nearest preceding get_X.
            // The get_Right instruction is saved first because the backward search moves the
            // cursor.
            ILCursor c = new ILCursor(il);
            if (!c.TryGotoNext(new Func<Instruction, bool>[] { i => i.MatchCall<Rectangle>("get_Right") })) {
                MissingPatchPoint(nameof(MirrorFlingBirdWaitEdge));
                return;
            }
            Instruction right = c.Next;
            if (!c.TryGotoPrev(new Func<Instruction, bool>[] { IsGetX })) {
                MissingPatchPoint(nameof(MirrorFlingBirdWaitEdge) + " x");
                return;
            }
            c.Next.OpCode = OpCodes.Call;
            c.Next.Operand = il.Import(typeof(Mirror).GetMethod("NegX"));
            // Only the operand is swapped. The opcode stays call because get_Right is already a
            // direct call on the rectangle's address.
            right.Operand = il.Import(typeof(Mirror).GetMethod("NegRectRight"));
        }

        private static void MirrorFlingBirdLeave(ILContext il) {
            ILCursor c = new ILCursor(il);
            if (!c.TryGotoNext(new Func<Instruction, bool>[] { i => i.MatchCall<Rectangle>("get_Right") })) {
                MissingPatchPoint(nameof(MirrorFlingBirdLeave));
                return;
            }
            // Replaces the first get_Right with FlingBirdLeaveEdge. Its ref Rectangle parameter
            // takes the address the original struct call used.
            c.Next.Operand = il.Import(typeof(CelesteRankedModule).GetMethod(nameof(FlingBirdLeaveEdge), BindingFlags.Static | BindingFlags.NonPublic));
        }

        private static int FlingBirdLeaveEdge(ref Rectangle bounds) {
            // Mirrored, it returns a point 64 left of the left edge instead of the right edge. For
            // example, Left 1000 gives 936.
            return !Mirror.Room() ? bounds.Right : bounds.Left - 64;
        }

        /// <summary>
        /// Flips the sprite only for the duration of the original render. An unrotated sprite is
        /// negated on X, while a rotated one is negated on Y.
        /// </summary>
        private static void MirrorFlingBirdSprite(On.Celeste.FlingBird.orig_Render orig, FlingBird self) {
            if (!Mirror.Of(self)) {
                orig(self);
                return;
            }
            Sprite s = self.sprite;
            bool unrotated = s.Rotation == 0f;
            if (unrotated) s.Scale.X = -s.Scale.X;
            else s.Scale.Y = -s.Scale.Y;
            try {
                orig(self);
            } finally {
                if (unrotated) s.Scale.X = -s.Scale.X;
                else s.Scale.Y = -s.Scale.Y;
            }
        }

        private static void MirrorFlingLaunch(ILContext il) {
            ILCursor c = new ILCursor(il);
            // TryGotoNext without MoveType.After leaves the cursor before the stfld, so the
            // delegate rewrites the value about to be stored into forceMoveX.
            if (!c.TryGotoNext(new Func<Instruction, bool>[] { i => i.MatchStfld<Player>("forceMoveX") })) {
                MissingPatchPoint("MirrorFlingLaunch forceMoveX");
                return;
            }
            c.EmitDelegate<Func<int, int>>(Mirror.X);
            EmitFlipAfter(il, nameof(MirrorFlingLaunch) + " speed", i => i.MatchLdsfld(typeof(FlingBird), nameof(FlingBird.FlingSpeed)), c => c.EmitDelegate<Func<Vector2, Vector2>>(Mirror.X));
        }

        private static void MirrorBossCameraLock(ILContext il) {
            ILCursor c = new ILCursor(il);
            // The match stops after Math.Max, and Index -= 1 steps back before it. Ldarg_0 pushes
            // the player, then the Max call is retargeted to BossCameraScroll(target, cameraX,
            // player). Emit leaves c.Next on the original call.
            if (!c.TryGotoNext(MoveType.After, new Func<Instruction, bool>[] { i => i.MatchCallvirt<Camera>("get_X"), i => i.MatchCall(typeof(Math), "Max") })) {
                MissingPatchPoint("MirrorBossCameraLock scroll");
                return;
            }
            c.Index -= 1;
            c.Emit(OpCodes.Ldarg_0);
            c.Next.Operand = il.Import(typeof(CelesteRankedModule).GetMethod(nameof(BossCameraScroll), BindingFlags.Static | BindingFlags.NonPublic));
            // The Min search begins after the MaxXOffset load, so it finds the Min that applies
            // the locker limit. The same player-argument trick retargets it to BossCameraLimit.
            if (!c.TryGotoNext(MoveType.After, new Func<Instruction, bool>[] { i => i.MatchLdfld<CameraLocker>("MaxXOffset") })
                || !c.TryGotoNext(new Func<Instruction, bool>[] { i => i.MatchCall(typeof(Math), "Min") })) {
                MissingPatchPoint("MirrorBossCameraLock limit");
                return;
            }
            c.Emit(OpCodes.Ldarg_0);
            c.Next.Operand = il.Import(typeof(CelesteRankedModule).GetMethod(nameof(BossCameraLimit), BindingFlags.Static | BindingFlags.NonPublic));
        }

        private static float BossCameraScroll(float target, float cameraX, Player player) {
            // With target 500 and cameraX 520, vanilla returns 520 (Max) and mirrored returns 500
            // (Min).
            return !Mirror.Room(player.Scene as Level) ? Math.Max(target, cameraX) : Math.Min(target, cameraX);
        }

        private static float BossCameraLimit(float target, float vanillaLimit, Player player) {
            // Falls back to the vanilla Min when the scene is not a Level or the room is not
            // mirrored.
            if (!(player.Scene is Level level) || !Mirror.Room(level)) return Math.Min(target, vanillaLimit);
            CameraLocker locker = level.Tracker.GetComponent<CameraLocker>();
            // Mirrored, the limit becomes a lower bound. With Bounds.Right 1600, locker X 1000 and
            // MaxXOffset 200, the limit is Min(1280, 880) = 880, so a target of 700 becomes 880.
            return Math.Max(target, Math.Min(level.Bounds.Right - 320f, locker.Entity.X + locker.MaxXOffset - 320f));
        }
    }
}
