/*
 * Adjusts Celeste gameplay for ranked runs through On-hooks and IL patches, most of which check
 * InRanked or InRankedSettings and otherwise defer to the original code. Items the generator flags
 * with rankedAutoBubble (summit gems, keys, berries) get the flag copied into DynData when they
 * are constructed; the first pickup clears it and cassette-flies the player toward the respawn
 * point. Other hooks do several jobs: keep followed berries across level loads, keep the map's
 * music through cutscenes, repair or skip story cutscenes, and hold the dash count at the
 * session's value for dashless settings. MakeFrankenTilesets merges tilesets, animated tiles and
 * sprite banks from every enabled map into the global banks. Each IL manipulator reports
 * MissingPatchPoint and leaves the method unchanged when it cannot find its target instruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Celeste;
using System.Linq;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using YamlDotNet.Serialization.TypeInspectors;
using System.Security.Cryptography;
using Celeste.Mod.CelesteRanked.Entities;
using Celeste.Mod.CelesteRanked.Generation;
using System.Text.Json;
using System.Text.Json.Serialization;
using MonoMod.Utils;
using Mono.Cecil;
using System.Xml;
using System.Xml.Linq;
using FMOD.Studio;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteRanked;

public partial class CelesteRankedModule : EverestModule
{
    // Summit Gems Spawn with an AutoBubble
    static void PatchNewGem(On.Celeste.SummitGem.orig_ctor orig, SummitGem self, EntityData e, Vector2 v, EntityID i)
    {
        // The original constructor runs first so the entity is fully built before the generator's
        // flag is attached to it.
        orig(self, e, v, i);
        PatchAutoBubble(self, e);
    }

    // Collect the gem to get auto bubbled
    static System.Collections.IEnumerator PatchCollectGem(On.Celeste.SummitGem.orig_SmashRoutine orig, SummitGem self, Player player, Level level)
    {
        // The flag is checked when the smash coroutine is created, before any step of the original
        // smash routine has run.
        PerformAutoBubble(self);
        return orig(self, player, level);
    }

    // Auto-Bubble newly collected berries
    static void PatchCollectBerry(On.Celeste.Strawberry.orig_OnPlayer orig, Strawberry self, Player player)
    {
        // Runs before the original pickup, so the flag is read and cleared before the berry starts
        // following her.
        PerformAutoBubble(self);
        orig(self, player);
    }

    // Auto-Bubble newly collected keys
    static void PatchCollectKey(On.Celeste.Key.orig_OnPlayer orig, Key self, Player player)
    {
        PerformAutoBubble(self);
        orig(self, player);
    }

    // Keys Spawn with an AutoBubble
    static void PatchNewKey(On.Celeste.Key.orig_ctor_EntityData_Vector2_EntityID orig, Key self, EntityData data, Vector2 offset, EntityID id)
    {
        orig(self, data, offset, id);
        PatchAutoBubble(self, data);
    }

    // Berries Spawn with an AutoBubble
    static void PatchNewBerry(On.Celeste.Strawberry.orig_ctor orig, Strawberry self, EntityData data, Vector2 offset, EntityID gid)
    {
        orig(self, data, offset, gid);
        PatchAutoBubble(self, data);
    }

    /// <summary>
    /// Marks an item the generator placed where the player can't come back from (its EntityData
    /// has rankedAutoBubble), so that picking it up bubbles her back.
    /// </summary>
    static void PatchAutoBubble(Entity entity, EntityData data)
    {
        // Only a true flag is written; items without rankedAutoBubble get no DynData entry at all.
        if (data.Bool("rankedAutoBubble")) new DynData<Entity>(entity).Set("RankedAutoBubble", true);
    }

    /// <summary>
    /// The first pickup of a marked item flies the player in a cassette bubble back to where she
    /// entered the room.
    /// </summary>
    static void PerformAutoBubble(Entity entity)
    {
        var data = new DynData<Entity>(entity);
        Player player = entity.Scene?.Tracker.GetEntity<Player>();
        // Returns early if the item is unmarked, there is no tracked Player, or the scene is not a
        // Level.
        if (!data.Get<bool>("RankedAutoBubble") || player is null || entity.Scene is not Level level) return;
        // Cleared so that touching the item again, while it follows her, does not bubble again.
        data.Set("RankedAutoBubble", false);
        // With no respawn point set, the target is her own position, so the fly starts and ends
        // where she stands.
        Vector2 target = level.Session.RespawnPoint ?? player.Position;
        // The second argument is the midpoint of her position and the target, used as the flight's
        // middle control point; e.g. from (100,50) to (20,150) it is (60,100).
        player.StartCassetteFly(target, (player.Position + target) / 2f);
    }

    // Bubble current leader followers berry count for room transitions
    static void StoreBerries(ILContext il)
    {
        // The cursor starts at the method's first instruction, so the store runs before any of the
        // patched method's own code.
        var c = new ILCursor(il);
        c.EmitDelegate<Action>(DoStoreBerries);
    }

    static void DoStoreBerries()
    {
        // Stores the followers of the player's Leader so they can be restored after the next level
        // load.
        Leader.StoreStrawberries((Engine.Scene as Level).Tracker.GetEntity<Player>().Leader);
    }

    // Unbubble current leader followers berry count for load level transitions
    void RestoreBerries(ILContext il)
    {
        var c = new ILCursor(il);
        // Inserted right after the LoadLevel call so the newly loaded level's Player exists when
        // berries are restored.
        if (!c.TryGotoNext(MoveType.After, i => i.MatchCallvirt<Level>("LoadLevel")))
        {
            MissingPatchPoint("RestoreBerries");
            return;
        }

        c.EmitDelegate<Action>(DoRestoreBerries);
    }

    static void DoRestoreBerries()
    {
        // During a transition Engine.Scene may not yet be the Level, so it falls back to Engine's
        // private nextScene field, read by reflection.
        var level = Engine.Scene as Level ?? (Level)typeof(Engine).GetField("nextScene", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Engine.Instance);
        var player = level.Tracker.GetEntity<Player>();
        Leader.RestoreStrawberries(player.Leader);
    }

    // Temple gates open when Theo is close to them on either side
    private static bool TheoGateBW(On.Celeste.TempleGate.orig_TheoIsNearby orig, TempleGate self)
    {
        // Outside ranked the original proximity test is used unchanged.
        if (InRanked)
        {
            TheoCrystal theo = Engine.Scene.Tracker.GetEntity<TheoCrystal>();
            if (theo is null)
            {
                // With no Theo in the scene the gate counts Theo as nearby, so it behaves as open.
                return true;
            }
            DynamicData data = DynamicData.For(self);
            // Horizontal offset of Theo from the gate; in mirrored rooms the sign flips and shifts
            // 8 px so "in front" and "behind" keep their meaning.
            float offset = Mirror.Room() ? self.X + 8f - theo.X : theo.X - self.X;
            // Theo counts as nearby when up to 25 px on the positive side or up to 10 px on the
            // negative side; e.g. offset 20 passes, offset -15 does not.
            if (offset > 0f ? offset <= 25f : -offset <= 10f)
            {
                return true;
            }
            // Otherwise a radius test from the gate's private holdingCheckFrom point: squared 6400
            // (80 px) while already open, 4096 (64 px) while closed.
            return Vector2.DistanceSquared(data.Get<Vector2>("holdingCheckFrom"), theo.Center) < (data.Get<bool>("open") ? 6400f : 4096f);
        }
        return orig(self);
    }

    /// <summary>
    /// Collects each distinct non-empty tileset and sprite XML path from the metadata of every
    /// enabled map in list order, skipping maps with no area data. The combiners then draw random
    /// numbers in that order, so the same seed and the same map list always give the same merged
    /// banks.
    /// </summary>
    internal static void MakeFrankenTilesets(RankedSettings settings) {
        var foregroundTilesets = new List<string>();
        var backgroundTilesets = new List<string>();
        var animatedTilesets = new List<string>();
        var spriteBanks = new List<string>();
        foreach (AreaKey area in settings.EnabledMaps)
        {
            var meta = AreaData.Get(area)?.Meta;
            if (meta != null)
            {
                if (!string.IsNullOrEmpty(meta.ForegroundTiles) && !foregroundTilesets.Contains(meta.ForegroundTiles))
                {
                    foregroundTilesets.Add(meta.ForegroundTiles);
                }
                if (!string.IsNullOrEmpty(meta.BackgroundTiles) && !backgroundTilesets.Contains(meta.BackgroundTiles))
                {
                    backgroundTilesets.Add(meta.BackgroundTiles);
                }
                if (!string.IsNullOrEmpty(meta.AnimatedTiles) && !animatedTilesets.Contains(meta.AnimatedTiles))
                {
                    animatedTilesets.Add(meta.AnimatedTiles);
                }
                if (!string.IsNullOrEmpty(meta.Sprites) && !spriteBanks.Contains(meta.Sprites))
                {
                    spriteBanks.Add(meta.Sprites);
                }
            }
        }
        CombineAutotilers(GFX.FGAutotiler, foregroundTilesets, settings);
        CombineAutotilers(GFX.BGAutotiler, backgroundTilesets, settings);
        CombineAnimatedTiles(GFX.AnimatedTilesBank, animatedTilesets, settings);
        CombineSprites(GFX.SpriteBank, spriteBanks, settings);
    }

    /// <summary>
    /// Merges tile definitions by reservoir sampling: each tile id counts the sources that define
    /// it, and the k-th source replaces the current entry with probability 1/k, so every source is
    /// equally likely to win. For example, an id in the base set and in two additions gets count 2
    /// (1/2 chance to swap), then count 3 (1/3 chance). Ids the base set lacks are inserted
    /// directly. Writes go into the live private lookup of basic, changing the global autotiler in
    /// place.
    /// </summary>
    private static void CombineAutotilers(Autotiler basic, List<string> additions, RankedSettings settings)
    {
        Dictionary<char, int> idCounts = [];
        Random rng = new Random(settings.IntSeed);

        IDictionary dictionary = (IDictionary)typeof(Autotiler).GetField("lookup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(basic);
        foreach (char id in dictionary.Keys)
        {
            idCounts[id] = 1;
        }
        foreach (string addition in additions)
        {
            // Each addition is parsed into its own Autotiler only to reach its lookup table.
            Autotiler b = new Autotiler(addition);
            IDictionary dictionary2 = (IDictionary)typeof(Autotiler).GetField("lookup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(b);
            foreach (char id in dictionary2.Keys)
            {
                if (idCounts.ContainsKey(id))
                {
                    idCounts[id]++;

                    if (rng.Next(idCounts[id]) == 0)
                    {
                        dictionary[id] = dictionary2[id];
                    }
                }
                else
                {   
                    idCounts[id] = 1;
                    dictionary[id] = dictionary2[id];
                }
            }
        }
    }

    private static void CombineAnimatedTiles(AnimatedTilesBank bankOrig, List<string> additions, RankedSettings settings)
    {
        Dictionary<string, int> idCounts = [];
        Random rng = new Random(settings.IntSeed);

        foreach (string name in bankOrig.AnimationsByName.Keys)
        {
            idCounts[name] = 1;
        }
        foreach (string addition in additions)
        {
            // Each non-comment child of the file's Data element is one animation, keyed by its
            // name attribute.
            foreach (XmlNode xmlNode in Calc.LoadContentXML(addition)["Data"])
            {
                if (xmlNode != null && xmlNode.NodeType != XmlNodeType.Comment)
                {
                    XmlElement xml = (XmlElement)xmlNode;
                    string name = Calc.Attr(xml, "name");
                    bool add;
                    if (idCounts.TryGetValue(name, out int count))
                    {
                        // Pre-increment updates the count before the draw, giving the same 1/k
                        // chance as the autotiler merge.
                        add = rng.Next(++idCounts[name]) == 0;
                    }
                    else
                    {
                        idCounts[name] = 1;
                        add = true;
                    }
                    if (add)
                    {
                        // When a name is replaced, its old ID is remembered and the entry removed
                        // so Add can register the name again.
                        int previousID = -1;
                        if (bankOrig.AnimationsByName.ContainsKey(name))
                        {
                            previousID = bankOrig.AnimationsByName[name].ID;
                            bankOrig.AnimationsByName.Remove(name);
                        }
                        bankOrig.Add(
                            name,
                            Calc.AttrFloat(xml, "delay", 0.0f),
                            Calc.AttrVector2(xml, "posX", "posY", Vector2.Zero),
                            Calc.AttrVector2(xml, "origX", "origY", Vector2.Zero),
                            GFX.Game.GetAtlasSubtextures(Calc.Attr(xml, "path")));
                        // The freshly added animation is moved into the old ID's slot and the
                        // extra last list entry is dropped, so the list length and IDs that tiles
                        // already refer to stay the same.
                        if (previousID != -1)
                        {
                            // The updated entry is written back to both the list and the name map
                            // so the two agree on the reused ID.
                            AnimatedTilesBank.Animation anim = bankOrig.AnimationsByName[name];
                            anim.ID = previousID;
                            bankOrig.Animations[previousID] = anim;
                            bankOrig.AnimationsByName[name] = anim;
                            bankOrig.Animations.RemoveAt(bankOrig.Animations.Count - 1);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Merges sprite banks without random choice: a sprite name that already exists gains the
    /// addition's animations, with same-named animations overwritten by the later source, and its
    /// Sources list grows; unknown names are added whole.
    /// </summary>
    private static void CombineSprites(SpriteBank bankOrig, List<string> additions, RankedSettings settings)
    {
        Dictionary<string, int> idCounts = [];
        Random rng = new Random(settings.IntSeed);

        foreach (string name in bankOrig.SpriteData.Keys)
        {
            idCounts[name] = 1;
        }
        foreach (var addition in additions) 
        {
            var newBank = new SpriteBank(GFX.Game, addition);
            foreach (KeyValuePair<string, SpriteData> entry in newBank.SpriteData)
            {
                SpriteData existingData;
                if (bankOrig.SpriteData.TryGetValue(entry.Key, out existingData))
                {
                    // Used through IDictionary so animations are copied by key and value without
                    // naming their concrete type.
                    IDictionary animDict = existingData.Sprite.Animations;
                    foreach (DictionaryEntry anim in (IDictionary)entry.Value.Sprite.Animations)
                    {
                        animDict[anim.Key] = anim.Value;
                    }
                    existingData.Sources.AddRange(entry.Value.Sources);
                    // The sprite is stopped and, if the addition had a current animation,
                    // restarted on it; with an empty ID it stays stopped.
                    existingData.Sprite.Stop();
                    if (entry.Value.Sprite.CurrentAnimationID != "")
                    {
                        existingData.Sprite.Play(entry.Value.Sprite.CurrentAnimationID);
                    }
                }
                else
                {
                    bankOrig.SpriteData[entry.Key] = entry.Value;
                }
            }
        }
    }

    private static void DontSpawnTwoOshiros(On.Celeste.AngryOshiro.orig_Added orig, AngryOshiro self, Scene scene)
    {
        orig(self, scene);
        // After the original Added, removes this Oshiro in rooms whose name starts with the roof00
        // prefix while the oshiro_resort_roof flag is unset.
        if (scene is Level level && !level.Session.GetFlag("oshiro_resort_roof")
            && level.Session.Level.StartsWith("Celeste/3-CelestialResort/A/roof00"))
        {
            self.RemoveSelf();
        }
    }

    // Make Oshiro further away on the top to make reroll less painful
    private static void MoveOutOfTheWay(ILContext il)
    {
        // The delegate takes the TargetY value the original just read and returns the one it will
        // use.
        ILCursor c = new ILCursor(il);
        if (!c.TryGotoNext(MoveType.After, i => i.MatchCallvirt<AngryOshiro>("get_TargetY")))
        {
            MissingPatchPoint("MoveOutOfTheWay");
            return;
        }
        c.EmitDelegate<Func<float, float>>(AdjustOshiroTargetY);
    }

    private static float AdjustOshiroTargetY(float targetY)
    {
        if (!InRanked)
        {
            return targetY;
        }
        Level level = Engine.Scene as Level;
        Player player = level?.Tracker.GetEntity<Player>();
        if (player is null)
        {
            return targetY;
        }
        // She is in Oshiro's path when facing the room's left edge within 70 px of it, or, in a
        // mirrored room, facing the right edge within 70 px.
        bool inOshiroPath = Mirror.Room(level) ?
            player.Facing == Facings.Right && player.X > level.Bounds.Right - 70 :
            player.Facing == Facings.Left && player.X < level.Bounds.X + 70;
        if (!inOshiroPath)
        {
            return targetY;
        }
        // Lower Y is higher on screen, so a TargetY of 100 becomes 50 and Oshiro sits 50 px
        // further up.
        return targetY - 50;
    }

    // Make sure the music detects it should be player
    private static void PleaseDontStopTheMusic(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        // The first set_Event is passed over; the cursor stops before the second one so the value
        // about to be stored can be replaced.
        if (!c.TryGotoNext(MoveType.After, i => i.MatchCallvirt<AudioTrackState>("set_Event")))
        {
            MissingPatchPoint("PleaseDontStopTheMusic");
            return;
        }
        if (!c.TryGotoNext(i => i.MatchCallvirt<AudioTrackState>("set_Event")))
        {
            MissingPatchPoint("PleaseDontStopTheMusic");
            return;
        }
        // Pushes the NPC itself so the delegate receives both the requested track and the NPC, and
        // returns the track to store.
        c.Emit(OpCodes.Ldarg_0);
        c.EmitDelegate<Func<string, NPC03_Oshiro_Lobby, string>>(KeepMusicIfRanked);
    }
    private static string KeepMusicIfRanked(string track, NPC03_Oshiro_Lobby self)
    {
        if (!InRanked)
        {
            return track;
        }
        // In ranked the session's current music event is stored again instead of the requested
        // track; this is null when the NPC is not in a Level.
        return self.SceneAs<Level>()?.Session.Audio.Music.Event;
    }

    // Dont stop the music during the chase either
    private static void KeepMusicThroughChase(On.Celeste.CS03_OshiroRooftop.orig_SetChaseMusic orig, CS03_OshiroRooftop self)
    {
        // In ranked the original is skipped entirely, so the chase music is never set.
        if (!InRanked)
        {
            orig(self);
        }
    }

    // Don't stop the audio during cutscenes
    private static bool KeepMapMusicInCutscenes(On.Celeste.Audio.orig_SetMusic orig, string path, bool startPlaying, bool allowFadeOut)
    {
        
        // Only acts during a cutscene in a ranked Level; otherwise every request goes to the
        // original.
        if (InRanked && Engine.Scene is Level lvl && lvl.InCutscene)
        {
            var presentTrack = Audio.CurrentMusic ?? "";

            // Paths compare case-insensitively and a null path counts as empty; a request for the
            // track already playing goes through normally.
            if (!string.Equals(path ?? "", presentTrack, StringComparison.OrdinalIgnoreCase))
            {
                // A different track is refused: the session is pointed back at what is playing and
                // false is returned without calling the original.
                lvl.Session.Audio.Music.Event = presentTrack;
                return false;
            }
        }
        return orig(path, startPlaying, allowFadeOut);
    }

    // Make sure after a cutscene, any incorrectly set music is corrected
    private static void KeepMapMusicAfterCutscene(On.Celeste.Level.orig_EndCutscene orig, Level self)
    {
        orig(self);
        // Copies the track actually playing into the session so later audio updates keep it.
        if (InRanked && !string.IsNullOrEmpty(Audio.CurrentMusic))
        {
            self.Session.Audio.Music.Event = Audio.CurrentMusic;
        }
    }

    // Doesn't play if SaveData.TotalHeartGems >= 24 normally
    private static void PlayBadelineCutscene(On.Celeste.BadelineOldsite.orig_Added orig, BadelineOldsite self, Scene scene)
    {
        orig(self, scene);
        if (scene is not Level level || !InRanked)
        {
            return;
        }

        // Runs once per session, guarded by the evil_maddy_intro flag, and only in rooms whose
        // names start with the 2-OldSite A/3 prefix.
        if (!level.Session.GetFlag("evil_maddy_intro") && level.Session.Level.StartsWith("Celeste/2-OldSite/A/3"))
        {
            // Removes only the first Coroutine component found, then stops looking.
            foreach (Component component in self.Components)
            {
                if (component is Coroutine)
                {
                    self.Components.Remove(component);
                    break;
                }
            }
            // Puts her in the pretendDead pose, visible with hair hidden, before the intro
            // cutscene is added.
            self.Hovering = false;
            self.Visible = true;
            self.Hair.Visible = false;
            self.Sprite.Play("pretendDead");

            // This is required for correct summit 2 music in ranked
            if (level.Session.Area.Mode == AreaMode.Normal)
            {
                // Clearing the music event and applying it affects normal-mode sessions only.
                level.Session.Audio.Music.Event = null;
                level.Session.Audio.Apply();
            }

            scene.Add(new CS02_BadelineIntro(self));
        }
    }

    // Force the boss level flag to true during Theo's sequence in ranked
    private static void FuckUpLess(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        // Only the first GetFlag result in the method is replaced.
        if (!c.TryGotoNext(MoveType.After, i => i.MatchCallvirt<Session>("GetFlag")))
        {
            MissingPatchPoint("FuckUpLess");
            return;
        }
        c.EmitDelegate<Func<bool, bool>>(ForceTrueIfRanked);
    }

    private static bool ForceTrueIfRanked(bool thing)
    {
        if (!InRanked)
        {
            return thing;
        }
        return true;
    }

    // Lock Madeline in place during the ending cutscene when removing the backpack
    private static void FuckUpEvenLess(On.Celeste.CS06_Campfire.orig_OnBegin orig, CS06_Campfire self, Level level)
    {
        Player player = level.Tracker.GetEntity<Player>();
        // X is read before the original so her position can be restored afterward; the 0 fallback
        // is only used when there is no player and nothing is restored.
        float playerPosX = player?.X ?? 0;
        orig(self, level);
        if (InRanked && player is not null)
        {
            // Restores her X and unlocks the state machine into normal movement.
            player.X = playerPosX;
            player.StateMachine.Locked = false;
            player.StateMachine.State = Player.StNormal;
        }
    }

    // Make sure Madeline does not disappear after the ending cutscene back at the campfire
    private static void FuckUpWayLess(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        // Finds the load of this.player.Sprite, where the skipped block begins.
        if (!c.TryGotoNext(i => i.MatchLdarg(0), i => i.MatchLdfld("Celeste.CS06_Campfire", "player"),
            i => i.MatchLdfld("Celeste.Player", "Sprite")))
        {
            MissingPatchPoint("FuckUpWayLess 1");
            return;
        }
        // A clone checks that a later this.RemoveSelf exists without moving c, so a failed check
        // leaves the IL untouched.
        if (!c.Clone().TryGotoNext(i => i.MatchLdarg(0), i => i.MatchCall("Monocle.Entity", "RemoveSelf")))
        {
            MissingPatchPoint("FuckUpWayLess 2");
            return;

        }
        // Inserts "if InRanked, jump" before the Sprite load and marks the label at the RemoveSelf
        // sequence, so in ranked everything between is skipped while the cutscene still removes
        // itself.
        ILLabel label = c.DefineLabel();
        c.EmitDelegate<Func<bool>>(GetInRanked);
        c.Emit(OpCodes.Brtrue, label);
        c.GotoNext(i => i.MatchLdarg(0), i => i.MatchCall("Monocle.Entity", "RemoveSelf"));
        c.MarkLabel(label);
    }

    private static bool GetInRanked()
    {
        return InRanked;
    }

    // Reset Madeline position to start location after the SJ2 chase, and remove any UI that fell onscreen
    private static int SummitLaunchReset(On.Celeste.Player.orig_SummitLaunchUpdate orig, Player self)
    {
        Level level = Engine.Scene as Level;
        // Acts once she has risen above the top edge of the room's bounds.
        if (InRanked && level is not null && self.Y < level.Bounds.Y)
        {
            self.Position = level.Session.RespawnPoint.Value;
            // Camera lock is switched off only while the camera target is computed, then set back.
            Level.CameraLockModes lockMode = level.CameraLockMode;
            level.CameraLockMode = Level.CameraLockModes.None;
            level.Camera.Position = level.GetFullCameraTargetAt(self, self.Position);
            level.CameraLockMode = lockMode;
            // 180 is the game's screen height.
            level.CameraUpwardMaxY = level.Camera.Y + 180f;
            AscendManager ascendManager = null;
            Entity fader = null;
            HeightDisplay heightDisplay = null;
            BadelineDummy badeline = null;
            void GetAscendManager(Entity ent)
            {
                if (ent is AscendManager) { ascendManager = ent as AscendManager; }
            }
            void GetFader(Entity ent)
            {
                // The fader is matched by its type name, not by a type check.
                if (ent.GetType().Name == "Fader") { fader = ent; }
            }
            
            void GetHeightDisplay(Entity ent)
            {
                if (ent is HeightDisplay) { heightDisplay = ent as HeightDisplay; }
            }
            
            void GetBadeline(Entity ent)
            {
                if (ent is BadelineDummy) { badeline = ent as BadelineDummy; }
            }
            
            // If several entities of one kind are present, the last one found is the one removed.
            foreach (Entity e in Engine.Scene.Entities)
            {
                GetFader(e);
                GetBadeline(e);
                GetHeightDisplay(e);
                GetAscendManager(e);
            }
            if (ascendManager is not null) { level.Remove(ascendManager); }
            if (fader is not null) { level.Remove(fader); }
            if (heightDisplay is not null) { level.Remove(heightDisplay); }
            if (badeline is not null) { level.Remove(badeline); }
            level.NextTransitionDuration = 0.65f;
            // Returns state 0, the value of Player.StNormal, putting her back in normal movement.
            return 0;
        }
        else
        {
            return orig(self);
        }
    }

    // Make sure the lava does not rise during the post SJ1 chase
    private static void StopTheLava(On.Celeste.RisingLava.orig_Update orig, RisingLava self)
    {
        if (InRanked)
        {
            Player player = (Engine.Scene as Level)?.Tracker.GetEntity<Player>();
            // Intro and wake-up states; while she is in one of these the lava is held.
            HashSet<int> states = [Player.StIntroJump, Player.StIntroWakeUp, Player.StIntroMoonJump, Player.StIntroThinkForABit];
            if (player is not null && states.Contains(player.StateMachine.State))
            {
                // Sets the private waiting field before the original Update runs, so that frame's
                // rise is held.
                DynamicData.For(self).Set("waiting", true);
            }
        }
        orig(self);
    }
    
    // Dont give two dashes on new chapters in dashless mode
    private static void DontGiveTwoDashes(ILContext il)
    {
        var c = new ILCursor(il);
        // Every constant 2 in the method, whatever it is used for, is passed through the override;
        // finding none reports nothing.
        while (c.TryGotoNext(MoveType.After, i => i.MatchLdcI4(2)))
        {
            c.EmitDelegate<Func<int, int>>(OverrideDashCountIfRanked);
        }
    }

    // Dont give one dash prior to completing summit 1 or when reaching the farm
    private static void DontGiveOneDash(ILContext il)
    {
        var c = new ILCursor(il);
        int hooks = 0;
        // The value about to be stored into PlayerInventory.Dashes is passed through the override
        // first.
        while (c.TryGotoNext(i => i.MatchStfld("Celeste.PlayerInventory", "Dashes")))
        {
            c.EmitDelegate<Func<int, int>>(OverrideDashCountIfRanked);
            // Steps past the store so the next search cannot match the same instruction again and
            // loop forever.
            c.Index++; // move past the Stfld
            hooks++;
        }
        if (hooks == 0) { MissingPatchPoint("DontGiveOneDash"); }
    }
    
    private static int OverrideDashCountIfRanked(int dashes)
    {
        if (!InRanked)
        {
            return dashes;
        }
        // In ranked the session's current dash count is returned, so the store keeps it; e.g.
        // session 0, code assigns 1, the result stays 0.
        return (Engine.Scene as Level).Session.Inventory.Dashes;
    }

    // Dont block on theo in the farm
    private static void DontBlockOnTheo(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        // Only the first Tracker.GetEntity result is replaced.
        if (!c.TryGotoNext(MoveType.After, i => i.MatchCallvirt<Tracker>("GetEntity")))
        {
            MissingPatchPoint("DontBlockOnTheo");
            return;
        }
        c.EmitDelegate<Func<TheoCrystal, TheoCrystal>>(HideTheoIfRanked);
    }

    private static TheoCrystal HideTheoIfRanked(TheoCrystal theo)
    {
        if (!InRanked)
        {
            return theo;
        }
        // In ranked, code after this call sees no Theo.
        return null;
    }

    // Can't be invincible outside of the farm during the escape (done at ExitPhoneCutscene, but that cutscene is busted)
    private static void PreventInvincibility(On.Celeste.Player.orig_Update orig, Player self)
    {
        if (Engine.Scene is Level level && InRanked)
        {
            var phoneFinds = level.Entities.OfType<CS_FindTheoPhone>().ToList();
            if (phoneFinds.Count > 0)
            {
                // && binds tighter than ||: the phone cutscene ends when its State is 1 and she is
                // in normal state, or whenever more than one cutscene entity is in the level.
                if (phoneFinds[0].State == 1 && self.StateMachine == Player.StNormal
                    || level.Entities.OfType<CutsceneEntity>().Count() > 1)
                {
                    phoneFinds[0].OnEnd(level);
                }
            }
        }

        // Runs every player update, after any forced cutscene end.
        orig(self);
    }

    private static void GemRefillsDashes(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        // Inserted right after the first Entity.Add call in the method.
        if (!c.TryGotoNext(MoveType.After, i => i.MatchCall<Entity>("Add")))
        {
            MissingPatchPoint("GemRefillsDashes");
            return;
        }
        // The method's first argument is passed to the delegate as the Player.
        c.Emit(OpCodes.Ldarg_1);
        c.EmitDelegate<Action<Player>>(RefillDashIfRanked);
    }

    private static void RefillDashIfRanked(Player player)
    {
        if (InRanked)
        {
            player.RefillDash();
        }
    }

    // During the Mnn escape sequence, let Madeline break the clutter switches (same as with DashAttacking)
    private static void DashlessAccessability(ILContext il)
    {
        ILCursor c = new ILCursor(il);
        if (!c.TryGotoNext(MoveType.After, i => i.MatchCallvirt<Player>("get_DashAttacking")))
        {
            MissingPatchPoint("DashlessAccessability");
            return;
        }
        c.EmitDelegate<Func<bool, bool>>(BreakDashAttackIfZeroDash);
    }

    private static bool BreakDashAttackIfZeroDash(bool doBreak)
    {

        // With no ranked settings the dash count counts as 1 and the original result stands; only
        // a Dashes setting of 0 forces a break.
        if (((int?)InRankedSettings?.Dashes ?? 1) != 0)
        {
            return doBreak;
        }
        return true;
    }

    // In zero-dash mode, refills never grant two dashes
    private static bool NeverRefillZeroDashes(On.Celeste.Player.orig_UseRefill orig, Player self, bool twoDashes)
    {
        // Same zero-dash test as above; in that mode every refill is used as a one-dash refill.
        if (((int?)InRankedSettings?.Dashes ?? 1) == 0)
        {
            twoDashes = false;
        }
        return orig(self, twoDashes);
    }
  
    private static void AllowClutterSwitchPress_ZeroDash(On.Celeste.ClutterSwitch.orig_Update orig, ClutterSwitch self)
    {
        orig(self);

        // Runs after the normal update, on every frame she stands on the switch, when the dash
        // setting is 0.
        if (self.HasPlayerOnTop())
        {
            if (((int?)InRankedSettings?.Dashes ?? 1) == 0)
            {
                Player entity = Engine.Scene.Tracker.GetEntity<Player>();
                // Calls the switch's private OnDashed with a downward direction, as if she had
                // dashed into it from above.
                DynamicData.For(self).Invoke("OnDashed", entity, Vector2.UnitY);
            }
        }
    }
}
