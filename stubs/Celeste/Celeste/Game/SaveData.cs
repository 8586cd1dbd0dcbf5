// Stand-in for the game's Celeste.SaveData and Assists: the save file's values (current session, assists, modes, collectables) in memory.
using System.Collections.Generic;

namespace Celeste {
    public partial struct Assists {
        public static readonly Assists Default = new Assists { GameSpeed = 10 };
        public int GameSpeed;
        public bool Invincible, MirrorMode, ThreeSixtyDashing, InvisibleMotion, NoGrabbing, LowFriction, SuperDashing, Hiccups, PlayAsBadeline;
    }

    public partial class SaveData {
        public static SaveData Instance;

        public Session CurrentSession;
        public Assists Assists = Assists.Default;
        public bool AssistMode, VariantMode, CheatMode;
        public int TotalHeartGems;
        public HashSet<EntityID> Strawberries = new HashSet<EntityID>();
        public HashSet<string> HeartGems = new HashSet<string>(), Cassettes = new HashSet<string>(), Completed = new HashSet<string>();
        public HashSet<int> SummitGems = new HashSet<int>();

        /// <summary>A fresh save (the game's debug file).</summary>
        public static void InitializeDebugMode(bool loadExisting = true) {
            Instance = new SaveData();
            Instance.AfterInitialize();
        }

        /// <summary>
        /// Empty in this stub, where the game fills in its area data and stats for the save.
        /// </summary>
        public void AfterInitialize() { }

        public void StartSession(Session session) => CurrentSession = session;

        /// <summary>
        /// Only the berry's id is kept: area and golden are ignored, and no per-area stats are
        /// updated.
        /// </summary>
        public void AddStrawberry(AreaKey area, EntityID strawberry, bool golden) =>
            On.HookChain.Invoke(On.Celeste.SaveData._AddStrawberry_AreaKey_EntityID_bool,
                (On.Celeste.SaveData.orig_AddStrawberry_AreaKey_EntityID_bool)((self, a, s, g) => self.Strawberries.Add(s)), this, area, strawberry, golden);

        public void RegisterHeartGem(AreaKey area) =>
            On.HookChain.Invoke(On.Celeste.SaveData._RegisterHeartGem, (On.Celeste.SaveData.orig_RegisterHeartGem)((self, a) => {
                if (self.HeartGems.Add(a.SID + "/" + a.Mode))
                    self.TotalHeartGems++;
            }), this, area);

        public void RegisterCassette(AreaKey area) =>
            On.HookChain.Invoke(On.Celeste.SaveData._RegisterCassette, (On.Celeste.SaveData.orig_RegisterCassette)((self, a) => self.Cassettes.Add(a.SID)), this, area);

        public void RegisterSummitGem(int id) =>
            On.HookChain.Invoke(On.Celeste.SaveData._RegisterSummitGem, (On.Celeste.SaveData.orig_RegisterSummitGem)((self, i) => self.SummitGems.Add(i)), this, id);

        public void RegisterCompletion(Session session) =>
            On.HookChain.Invoke(On.Celeste.SaveData._RegisterCompletion, (On.Celeste.SaveData.orig_RegisterCompletion)((self, s) => self.Completed.Add(s.Area.SID + "/" + s.Area.Mode)), this, session);
    }
}
