/*
 * Puts a ranked section at the front of the game's credits roll when the ranked instance builds
 * the title-screen credits. The hook first lets the game build its own node list. It then creates
 * extra nodes from the game's private nested node types, which are looked up by reflection once
 * when the class is initialized. Those nodes are inserted at the head of the list so they roll
 * before the vanilla entries. Any failure is logged, and the game's list is returned as built.
 */
using Celeste;
using Celeste.Mod;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Celeste.Mod.CelesteRanked.UI;

internal static class RankedCredits
{
    /// <summary>
    /// GetNestedType returns null rather than throwing when no such type exists, so these fields
    /// can hold null; the ! only silences the compiler, and Node is where a null becomes an
    /// exception.
    /// </summary>
    private static readonly Type RoleType = typeof(Credits).GetNestedType("Role", BindingFlags.NonPublic)!;
    private static readonly Type ThanksType = typeof(Credits).GetNestedType("Thanks", BindingFlags.NonPublic)!;
    private static readonly Type ImageType = typeof(Credits).GetNestedType("Image", BindingFlags.NonPublic)!;
    private static readonly Type BreakType = typeof(Credits).GetNestedType("Break", BindingFlags.NonPublic)!;

    /// <summary>
    /// Activator picks the constructor whose parameters match args, so the order and types passed
    /// here (label, string array, float) must match the game's constructor; a null type throws
    /// MissingMemberException, which the caller's catch logs.
    /// </summary>
    private static object Node(Type type, params object?[] args)
    {
        return Activator.CreateInstance(type ?? throw new MissingMemberException("Credits node type")!, args)!;
    }

    public static object OnCreateCredits(On.Celeste.Credits.orig_CreateCredits orig, bool title, bool polaroids)
    {
        object result = orig(title, polaroids);
        // Only the title-screen roll without polaroids gets the additions, and only in the ranked
        // instance; the IList pattern gives the untyped result an Insert method and skips
        // everything when it is not a list.
        if (title && !polaroids && CelesteRankedModule.IsRankedInstance && result is IList nodes)
        {
            try
            {
                // Every node is built into this separate list first, so an exception from any
                // constructor reaches the catch before a single node touches the game's list.
                List<object> extra = new List<object>();
                extra.Add(Node(ImageType, "title_ranked", 320f));
                extra.Add(Node(ThanksType, "Playtesters", new string[]
                {
                    "Amberleaf",
                    "Birchwind",
                    "Cobaltfox",
                    "Duskrunner",
                    "Emberlark",
                    "Fernglow <3",
                    "Graniteowl",
                    "Hazelpine",
                    "Ivorymoth",
                    "Junipertide",
                    "Kestrelbloom",
                    "Lunarwisp",
                    "Mossfeather"
                }));
                extra.Add(Node(BreakType, 540f));
                extra.Add(Node(RoleType, "Hazelpine", new string[]
                {
                    "Froze My Spinners"
                }));
                extra.Add(Node(RoleType, "Mossfeather", new string[]
                {
                    "Modded Randomizer Tester"
                }));
                extra.Add(Node(RoleType, "Nettlespark", new string[]
                {
                    "Logo Artist"
                }));
                extra.Add(Node(RoleType, "Junipertide", new string[]
                {
                    "Artist, Designer, and Advisor"
                }));
                extra.Add(Node(RoleType, "Opalreed", new string[]
                {
                    "Programmer and Advisor"
                }));
                extra.Add(Node(RoleType, "Emberlark", new string[]
                {
                    "Co-creator, Advisor, and Manager"
                }));
                extra.Add(Node(RoleType, "Pebblecrest", new string[]
                {
                    "Creator, Programmer"
                }));
                extra.Add(Node(BreakType, 540f));
                extra.Add(Node(ThanksType, "Modding and Help", new string[]
                {
                    "Quartzwren",
                    "Rowanshade",
                    "Sagebrook and the CelesteRandomizer Team",
                    "CelestTAS Team",
                    "Everest Team"
                }));
                extra.Add(Node(BreakType, 540f));
                extra.Add(Node(ThanksType, "Inspiration", Array.Empty<string>()));
                extra.Add(Node(BreakType, 32f));
                extra.Add(Node(ImageType, "ranked_credits/mcsr", 8f));
                extra.Add(Node(ThanksType, "MCSR Ranked", new string[]
                {
                    "Tidewalker, Umberfin, Violetmarsh, and the MCSR community"
                }));
                extra.Add(Node(BreakType, 32f));
                extra.Add(Node(ImageType, "ranked_credits/balatro", 8f));
                extra.Add(Node(ThanksType, "Major League Balatro", new string[]
                {
                    "Willowgate and the Balatro community"
                }));
                extra.Add(Node(BreakType, 540f));
                extra.Add(Node(ThanksType, "Special Thanks", Array.Empty<string>()));
                extra.Add(new CreditImageThatHasLikeTextOnTop(new[]{("yarrowmint", "ranked_credits/yarrowmint"), ("zephyrcove", "ranked_credits/zephyrcove")}));
                extra.Add(new CreditImageThatHasLikeTextOnTop(new[]{("ashgrove", "ranked_credits/ashgrove")}));
                extra.Add(Node(BreakType, 540f));
                // Inserting node i at index i keeps the built order: node 0 goes to the front,
                // node 1 right after it, and so on, which pushes every vanilla entry down behind
                // all of them.
                for (int i = 0; i < extra.Count; i++)
                {
                    nodes.Insert(i, extra[i]);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, "CelesteRanked", $"[Credits] Couldn't add ranked credits: {ex}");
            }
        }
        return result;
    }
}
