/*
 * Builds a tiny in-memory assembly with Mono.Cecil, runs the crash screen's private IL patch on
 * one method in it, then saves and loads that assembly and calls the patched method. The probe
 * method concatenates two string literals and returns the result. The patch is applied before the
 * assembly is written, so the loaded copy carries the patched body, and loading and invoking it
 * exercises the rewritten IL. IsRankedInstance is static state shared with other tests, so it is
 * raised only around the call.
 */
using System;
using System.IO;
using System.Reflection;
using Celeste.Mod.CelesteRanked;
using Celeste.Mod.CelesteRanked.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Xunit;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using TypeAttributes = Mono.Cecil.TypeAttributes;

namespace CelesteRanked.Tests.Wiring;

/// <summary>
/// The crash screen's text patch, run on a small method built with Mono.Cecil that loads Everest's two lines as
/// CriticalErrorHandler.Render does (the stand-in keeps IL manipulators without running them): the patched method
/// must be valid IL and draw the ranked lines.
/// </summary>
[Collection("Flows")]
public class CrashScreenTextTests
{
    [Fact]
    public void ThePatchedRenderLinesAreValidAndRanked()
    {
        var asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("CrashTextProbe", new Version(1, 0)), "CrashTextProbe", ModuleKind.Dll);
        ModuleDefinition module = asm.MainModule;

        // RankedCrashText is private: the probe assembly declares IgnoresAccessChecksTo("CelesteRanked"), as a patched game method may call it.
        var ignores = new TypeDefinition("System.Runtime.CompilerServices", "IgnoresAccessChecksToAttribute",
            TypeAttributes.Public | TypeAttributes.Class, module.ImportReference(typeof(Attribute)));
        // The constructor takes the target assembly name as its one string argument, and its body
        // only chains to Attribute's protected parameterless constructor, which is why the lookup
        // below needs BindingFlags.NonPublic.
        var ctor = new MethodDefinition(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, module.TypeSystem.Void);
        ctor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
        ILProcessor il = ctor.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, module.ImportReference(typeof(Attribute).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)));
        il.Emit(OpCodes.Ret);
        ignores.Methods.Add(ctor);
        module.Types.Add(ignores);
        // Applied at assembly level with "CelesteRanked" so that code the patch injects may call
        // that assembly's non-public members.
        asm.CustomAttributes.Add(new CustomAttribute(ctor) { ConstructorArguments = { new CustomAttributeArgument(module.TypeSystem.String, "CelesteRanked") } });

        // static string Render() => string.Concat(report line, invite line)
        var probe = new TypeDefinition("", "Probe", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed | TypeAttributes.Class, module.TypeSystem.Object);
        var render = new MethodDefinition("Render", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.String);
        il = render.Body.GetILProcessor();
        il.Emit(OpCodes.Nop);
        il.Emit(OpCodes.Ldstr, "Please report this in the Celeste discord!");
        il.Emit(OpCodes.Ldstr, "discord.gg/celeste - channel #modding_help");
        il.Emit(OpCodes.Call, module.ImportReference(typeof(string).GetMethod(nameof(string.Concat), [typeof(string), typeof(string)])));
        il.Emit(OpCodes.Ret);
        probe.Methods.Add(render);
        module.Types.Add(probe);

        // ChangeCrashText edits render's body in place through the ILContext; it has to run before
        // asm.Write, or the bytes written would hold the unpatched method.
        typeof(CrashScreenHook).GetMethod("ChangeCrashText", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [new ILContext(render)]);
        var bytes = new MemoryStream();
        asm.Write(bytes);
        // If the patch emitted malformed IL, the call through this MethodInfo fails instead of
        // returning text.
        MethodInfo patched = Assembly.Load(bytes.ToArray()).GetType("Probe").GetMethod("Render");

        PropertyInfo ranked = typeof(CelesteRankedModule).GetProperty(nameof(CelesteRankedModule.IsRankedInstance));
        // The expected string below is the ranked text, so the flag is raised before the
        // invocation.
        ranked.SetValue(null, true);
        try
        {
            Assert.Equal("Please report this in the Celeste Ranked discord!discord.gg/exampleinvite - forum #beta-feedback with Bug report tag",
                patched.Invoke(null, null));
        }
        finally
        {
            // Reset in finally so that a failed assertion does not leave later tests in the
            // collection running as a ranked instance.
            ranked.SetValue(null, false);
        }
    }
}
