// Stand-in for MonoMod.Cil (ILContext, ILCursor, ILLabel, MoveType and the Match* helpers) over Mono.Cecil; manipulators are kept but the stand-in never runs them on game IL.
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;

namespace MonoMod.Cil {
    public enum MoveType { Before, AfterLabel, After }

    public partial class ILContext {
        public delegate void Manipulator(ILContext il);

        public MethodDefinition Method;

        public ILContext(MethodDefinition method) {
            Method = method;
        }

        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public Collection<Instruction> Instrs => Method.Body.Instructions;

        public MethodReference Import(MethodBase method) => Method.Module.ImportReference(method);
    }

    public partial class ILLabel {
        public Instruction Target;
    }

    public partial class ILCursor {
        public ILContext Context;
        private int index;

        public ILCursor(ILContext context) {
            Context = context;
        }

        public ILCursor(ILCursor other) {
            Context = other.Context;
            index = other.index;
        }

        private Collection<Instruction> Instrs => Context.Instrs;

        public int Index {
            get => index;
            set => index = value < 0 ? value + Instrs.Count + 1 : value;
        }

        public Instruction Next => index < Instrs.Count ? Instrs[index] : null;

        public ILCursor Clone() => new ILCursor(this);

        private bool Matches(int at, Func<Instruction, bool>[] predicates) =>
            at >= 0 && at + predicates.Length <= Instrs.Count && predicates.Select((p, i) => p(Instrs[at + i])).All(b => b);

        /// <summary>
        /// AfterLabel lands where Before does, and Emit never retargets existing branches, so jumps
        /// to Next skip the emitted code; in MonoMod, AfterLabel moves those incoming labels onto
        /// the emitted instructions.
        /// </summary>
        private void MoveTo(int at, MoveType moveType, int length) => index = moveType == MoveType.After ? at + length : at;

        public bool TryGotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) {
            for (int at = moveType == MoveType.After ? index : index + 1; at < Instrs.Count; at++)
                if (Matches(at, predicates)) {
                    MoveTo(at, moveType, predicates.Length);
                    return true;
                }
            return false;
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates) => TryGotoNext(MoveType.Before, predicates);

        public bool TryGotoPrev(MoveType moveType, params Func<Instruction, bool>[] predicates) {
            for (int at = index - 1; at >= 0; at--)
                if (Matches(at, predicates)) {
                    MoveTo(at, moveType, predicates.Length);
                    return true;
                }
            return false;
        }

        public bool TryGotoPrev(params Func<Instruction, bool>[] predicates) => TryGotoPrev(MoveType.Before, predicates);

        public ILCursor GotoNext(MoveType moveType, params Func<Instruction, bool>[] predicates) =>
            TryGotoNext(moveType, predicates) ? this : throw new InvalidOperationException("ILCursor: pattern not found");

        public ILCursor GotoNext(params Func<Instruction, bool>[] predicates) => GotoNext(MoveType.Before, predicates);

        public ILLabel DefineLabel() => new ILLabel();

        public ILLabel MarkLabel() => MarkLabel(DefineLabel());

        public ILLabel MarkLabel(ILLabel label) {
            label.Target = Next;
            return label;
        }

        // Inserts an instruction at the cursor and moves past it (a label operand stands for its target).
        public ILCursor Emit(OpCode opcode, object operand = null) {
            Instruction instr = Instruction.Create(OpCodes.Nop);
            instr.OpCode = opcode;
            // A label's Target is copied when the branch is emitted, so a label marked later
            // leaves the branch with a null target; MonoMod keeps the ILLabel as the operand and
            // resolves it after marking.
            instr.Operand = operand is ILLabel label ? label.Target : operand is MethodBase method ? Context.Import(method) : operand;
            Instrs.Insert(index++, instr);
            return this;
        }

        // Emits a call of the delegate's method (for the static methods the mod passes).
        public ILCursor EmitDelegate<T>(T del) where T : Delegate => Emit(OpCodes.Call, del.Method);
    }

    public static partial class ILPatternMatchingExt {
        private static bool IsLdarg(Instruction i, out int value) {
            value = i.OpCode.Code switch {
                Code.Ldarg_0 => 0, Code.Ldarg_1 => 1, Code.Ldarg_2 => 2, Code.Ldarg_3 => 3,
                Code.Ldarg or Code.Ldarg_S => ((ParameterDefinition)i.Operand).Index + 1,
                _ => -1
            };
            return value >= 0;
        }

        private static bool IsLdloc(Instruction i, out int value) {
            value = i.OpCode.Code switch {
                Code.Ldloc_0 => 0, Code.Ldloc_1 => 1, Code.Ldloc_2 => 2, Code.Ldloc_3 => 3,
                Code.Ldloc or Code.Ldloc_S => ((VariableDefinition)i.Operand).Index,
                _ => -1
            };
            return value >= 0;
        }

        private static bool Is(MemberReference member, string typeFullName, string name) =>
            member != null && member.Name == name && member.DeclaringType.FullName == typeFullName;

        public static bool MatchLdarg(this Instruction instr, int value) => IsLdarg(instr, out int v) && v == value;
        public static bool MatchLdloc(this Instruction instr, int value) => IsLdloc(instr, out int v) && v == value;

        public static bool MatchLdcI4(this Instruction instr, int value) => instr.OpCode.Code switch {
            Code.Ldc_I4_M1 => value == -1,
            >= Code.Ldc_I4_0 and <= Code.Ldc_I4_8 => value == instr.OpCode.Code - Code.Ldc_I4_0,
            Code.Ldc_I4_S => value == (sbyte)instr.Operand,
            Code.Ldc_I4 => value == (int)instr.Operand,
            _ => false
        };

        public static bool MatchLdcR4(this Instruction instr, float value) => instr.OpCode == OpCodes.Ldc_R4 && (float)instr.Operand == value;
        public static bool MatchLdstr(this Instruction instr, string value) => instr.OpCode == OpCodes.Ldstr && (string)instr.Operand == value;

        public static bool MatchLdfld(this Instruction instr, out FieldReference value) {
            value = instr.OpCode == OpCodes.Ldfld ? instr.Operand as FieldReference : null;
            return value != null;
        }

        public static bool MatchLdfld(this Instruction instr, string typeFullName, string name) => instr.MatchLdfld(out FieldReference f) && Is(f, typeFullName, name);
        public static bool MatchLdfld<T>(this Instruction instr, string name) => instr.MatchLdfld(typeof(T).FullName, name);
        public static bool MatchStfld(this Instruction instr, string typeFullName, string name) => instr.OpCode == OpCodes.Stfld && Is(instr.Operand as FieldReference, typeFullName, name);
        public static bool MatchStfld<T>(this Instruction instr, string name) => instr.MatchStfld(typeof(T).FullName, name);
        public static bool MatchLdsfld(this Instruction instr, string typeFullName, string name) => instr.OpCode == OpCodes.Ldsfld && Is(instr.Operand as FieldReference, typeFullName, name);
        public static bool MatchLdsfld(this Instruction instr, Type type, string name) => instr.MatchLdsfld(type.FullName, name);

        public static bool MatchCall(this Instruction instr, out MethodReference value) {
            value = instr.OpCode == OpCodes.Call ? instr.Operand as MethodReference : null;
            return value != null;
        }

        public static bool MatchCallvirt(this Instruction instr, out MethodReference value) {
            value = instr.OpCode == OpCodes.Callvirt ? instr.Operand as MethodReference : null;
            return value != null;
        }

        public static bool MatchCall(this Instruction instr, string typeFullName, string name) => instr.MatchCall(out MethodReference m) && Is(m, typeFullName, name);
        public static bool MatchCall(this Instruction instr, Type type, string name) => instr.MatchCall(type.FullName, name);
        public static bool MatchCall<T>(this Instruction instr, string name) => instr.MatchCall(typeof(T).FullName, name);
        public static bool MatchCallvirt(this Instruction instr, string typeFullName, string name) => instr.MatchCallvirt(out MethodReference m) && Is(m, typeFullName, name);
        public static bool MatchCallvirt<T>(this Instruction instr, string name) => instr.MatchCallvirt(typeof(T).FullName, name);
    }
}
