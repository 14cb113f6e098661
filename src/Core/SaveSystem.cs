using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SELVILOR;
using SELVILOR.Misc;
using SELVILOR.UI;
using static SELVILOR.UI.FamilyGeneration;
using FileAccess = Godot.FileAccess;


namespace SELVILOR.Core;

public partial class SaveSystem : Node
{
    /// <summary>
    /// Slot files are this prefix plus the slot's SaveNameId, e.g. "save_3" in the chosen folder.
    /// The field is set when the node is built, so the folder picked by CheckIsRelease at that
    /// moment is kept for the node's life.
    /// </summary>
    private string _saveFilePath = $"{SaveFolderPath}{SaveFileName}";
    private string _profileFilePath = $"{SaveFolderPath}{ProfileFileName}";
    /// <summary>
    /// Five sizes, one per WindowSizeType member and in the same order, so Small (ordinal 1) lines
    /// up with 840x840 and ExtraSmall (4) with 500x500.
    /// </summary>
    public readonly Vector2I[] WindowSizes = new Vector2I[]
    {
        new(1200, 1200),
        new(840, 840),
        new(1500, 1500),
        new(2000, 2000),
        new(500, 500)
    };
    // 商店物品位置
    public readonly Vector2I[] DecorationDefaultPosition = new Vector2I[]
    {
        new(4, 6),
        new(16, 6),
        new(-27, -4),
        new(-7, -4),
        new(1, 4),
        new(-4, 8),
        new(-15, -2),
        new(-30, 7),
        new(-23, 4),
        new(24, 7),
    };

    public static int GetDecorationTypeViaItemIdx()
    {
        return -1;
    }

    // 房屋装饰物品显示层级关系
    public readonly int[] DecorationOrderInLayer =
    {
        2, 3, 2, 2, 1, 4, 3, 3, 1, 1, 1, 1, 1, 2
    };

    // 房屋装饰物品贴图资源
    public readonly string[] DecorationSpriteName =
    {
        "柜子", "浴缸", "卧室地毯", "客厅地毯", "客厅装饰1", "吊灯", "凳子", "落地灯", "卧室装饰",
        "浴帘", "窗户", "客厅装饰2", "浴室套装", "浴室地毯"
    };

    // 装饰物品解锁相关 by id: 5014 时装部件-椅子, 5016 时装部件-窗帘, 5019 时装部件-鸭子, 5120 时装部件-浴帘, 5124 房间装饰-浴室家具, 5128 时装部件-路灯, 5130 时装部件-地毯
    public readonly int[] ClothesMaxUnlockNum = {5000, 10, 10, 6, 10000, 200, 20};
    /// <summary>
    /// The three arrays run in parallel, seven entries each. CreateNewProfile turns entry n into
    /// ShopTaskUnlocked key n+2, so key 2 is item 5014 (0 of 5000), key 5 is item 5120 starting at
    /// 1 of 6, and key 8 is item 5130 starting at 1 of 20.
    /// </summary>
    public readonly int[] DefaultCurUnlockNum = {0, 0, 0, 1, 0, 0, 1};
    /// <summary>
    /// Item ids copied into ShopDecorationUnlockInfo.UnlockedItemId, index for index with the two
    /// arrays above.
    /// </summary>
    public readonly int[] ClothesUnlockItemId = {5014, 5016, 5019, 5120, 5124, 5128, 5130};

    /// <summary>
    /// Seven strings in the same order as the three arrays above; CreateNewProfile does not read
    /// them and leaves Condition empty.
    /// </summary>
    public static readonly string[] ClothesUnlockCondition =
    {
        "UnlockConditionCoin", "UnlockConditionCloth",
        "UnlockConditionFurniture", "UnlockConditionSkin",
        "UnlockConditionCoin", "UnlockConditionChest", "UnlockConditionGeneration"
    };

    // 档位价格信息
    public static Dictionary<int, int> SaveCellPrice = new Dictionary<int, int>()
    {
        { 6, 500 },
        { 7, 700 },
        { 8, 1000 },
        { 9, 2000 },
        { 10, 3000 },
        { 11, 4000 },
        { 12, 5000 },
        { 13, 8000 },
        { 14, 10000 },
        { 15, 12000 },
        { 16, 15000 },
        { 17, 20000 },
        { 18, 30000 },
        { 19, 60000 },
        { 20, 80000 },
        { 21, 100000 },
    };

    // Profile 的整个存档类型, 描述玩家的游戏设置与游戏进度
    public class ProfileJsonFile
    {
        //mini save
        public int RecentSaveIdx;

        public Vector2I UserScreenSize;
        public Vector2I WindowPosition;
        public bool AlwaysOnTop;
        public int toyPlayProgress;

        /// <summary>
        /// Yields lazily, in dictionary order, only the ids whose flag is true; ids stored with
        /// false are skipped even though other code checks only for the key.
        /// </summary>
        public IEnumerable<int> IterateUnlocked()
        {
            foreach (var (itemId, unlocked) in Unlocked)
            {
                if (!unlocked) continue;
                yield return itemId;
            }
        }

        /// <summary>
        /// Number of save slots the player may hold. UnlockSaveLimit raises it by one, and
        /// GetUnlockSaveCost prices the next slot from it (5 gives slot 6, priced 500).
        /// </summary>
        public int UnlockedSaveCount = 5;
        /// <summary>
        /// Index-aligned with SaveSystem.SaveList; WriteSave takes the file name from here and the
        /// content from there, so both lists must be added to and removed from together.
        /// </summary>
        public List<SaveInfo> SaveInfos = new List<SaveInfo>();
        public WindowSizeType WindowSize = WindowSizeType.Medium;
        public UISizeType UISize = UISizeType.Medium;
        public HUD.BossKeyType BossKeyType = HUD.BossKeyType.Button;
        public int MainVolume = 100;
        public int MusicVolume = 100;
        public int SfxVolume = 100;
        public int EnvVolume = 100;
        /// <summary>
        /// Filled from the OS when the object is built; when a profile is loaded, a locale stored
        /// in the file replaces it.
        /// </summary>
        public string locale = OS.GetLocale();
        public string BossKey = "Ctrl+F1";
        public int WorkTimeInMinutes = 2;
        public int HomeTimeInMinutes = 2;
        /// <summary>
        /// Change this through SaveSystem.Money, not directly, so unlock progress, achievements and
        /// the MoneyChanged signal follow.
        /// </summary>
        public long Money = 300;
        /// <summary>
        /// Most code tests only whether a key exists (TryAdd, ContainsKey), so the first TryAdd of
        /// an id is what counts as a first collection.
        /// </summary>
        public Dictionary<int, bool> Unlocked = new();
        /// <summary>
        /// Item id to held count; entries are created at 0 and then incremented in CollectItem.
        /// </summary>
        public Dictionary<int, int> Bag = new();
        public bool FeedBabyFoodGuided = false;
        public int step = 0;
        public List<DecorationData> DecorationDataList = new();
        public List<int> UnlockedSkinColor = new();
        /// <summary>
        /// Filled by CheckNewGeneUnlock with gene ids; EarGeneUnlocked is keyed by the ear part
        /// index instead.
        /// </summary>
        public Dictionary<int, bool> GeneUnlocked = new();
        public Dictionary<int, bool> EarGeneUnlocked = new();
        /// <summary>
        /// Keys 2 to 8, built by CreateNewProfile from the parallel arrays above and advanced by
        /// AddClothesUnlockNum.
        /// </summary>
        public Dictionary<int, ShopDecorationUnlockInfo> ShopTaskUnlocked = new();
        public Dictionary<int, int> WildEventEncounterNums = new();
        /// <summary>
        /// Per event id; CollectItem uses the count to pick the junk tier of a guest event.
        /// </summary>
        public Dictionary<int, int> GuestRoomEncounterNums = new();
        public GuestTaskData GuestTaskData = new();

        public List<int> MapPhaseProgressList = new();
        /// <summary>
        /// Kept by AddConsumable, which drops an id once its count falls to zero or below, so a
        /// missing key means none held.
        /// </summary>
        public Dictionary<int, int> Consumables = new();

        // 打开放弃窗口是否弹出二次确认窗口
        public bool ShouldAlertChooseDelete = true;

        // 玩法解锁红点相关
        public Dictionary<string, int> RedPoints = new();
        /// <summary>
        /// Set semantics: adding an id twice has no effect, and CheckIsNewPast only tests
        /// membership.
        /// </summary>
        public HashSet<int> SetItemNewPast = new();

        public Dictionary<string, Vector2I> WindowPositions = new();

        // 可用的快捷道具
        public int QuickFoodId = 0;

        public int QuickHealId = 0;

        // 全局已所有道具，可以从这个键值对中检查集图界面是否解锁
        public HashSet<int> SetUsedItems = new();
        public HashSet<string> SetAchievementGetedRewardIds = new();
        public bool FirstTimeFreeGacha1Used = false;
        public bool FirstTimeFreeGacha6Used = false;
    }

    /// <summary>
    /// 客户任务数据
    /// </summary>
    public class GuestTaskData
    {
        /// <summary>
        /// CollectItem counts junk toward the guest task only while both this and
        /// IsGreetingTriggered are true.
        /// </summary>
        public bool IsGuestVisited;

        public bool IsGreetingTriggered;

        /// <summary>
        /// 对应props.csv中的id
        /// </summary>
        public int EventConfigId;

        /// <summary>
        /// 事件的阶段阶段数据
        /// </summary>
        public EventTierData EventTierData;

        /// <summary>
        /// 需要的最大数量
        /// </summary>
        public int MaxItemCount;

        /// <summary>
        /// Backing field for CurItemCount; it is never above MaxItemCount once set through the
        /// property.
        /// </summary>
        private int _curItemCount;

        /// <summary>
        /// 当前拥有的数量
        /// </summary>
        public int CurItemCount
        {
            get => _curItemCount;
            // Clamps only from above: with MaxItemCount 5, setting 7 stores 5, while a negative
            // value is kept as is.
            set
            {
                _curItemCount = value;
                if (_curItemCount > MaxItemCount)
                    _curItemCount = MaxItemCount;
            }
        }

        /// <summary>
        /// JunkRecycle is the only type CollectItem acts on; the other types get no handling here.
        /// </summary>
        public GuestTaskType TaskType = GuestTaskType.JunkRecycle;
    }

    public enum GuestTaskType
    {
        JunkRecycle,
        AttributeCheck,
        HappyCheck,
    }

    // 装饰物品数据
    public class DecorationData
    {
        public int Index;
        public Vector2I Position;
    }

    // 解锁情况
    public class ShopDecorationUnlockInfo
    {
        public string Condition;
        public int UnlockedItemId;
        public int CurUnlockNum;
        public int MaxUnlockNum;

        /// <summary>
        /// Example: key 5 starts at 1 with a maximum of 6, so five more increments make this true,
        /// and further ones are held at 6 by AddClothesUnlockNum.
        /// </summary>
        public bool IsUnlocked => CurUnlockNum >= MaxUnlockNum;
    }


    // main 的 Save 系统相关
    public static SaveSystem Instance { get; private set; }
    /// <summary>
    /// Re-evaluated on every read, unlike _saveFilePath and _profileFilePath, which hold the folder
    /// chosen when the node was built.
    /// </summary>
    private static string SaveFolderPath => CheckIsRelease() ? ReleaseSaveFolderPath : DemoSaveFolderPath;

    private const string DemoSaveFolderPath = "user://saves/Demo/";
    private const string ReleaseSaveFolderPath = "user://saves/1.0/";
    private const string SaveFileName = "save_";
    private const string ProfileFileName = "profile";
    public List<SaveJsonFile> SaveList;
    public ProfileJsonFile CurProfile;
    /// <summary>
    /// Init reads this during _Ready, so it has to be true by then for the inherit window to
    /// appear.
    /// </summary>
    public bool DemoSaveInheritEnabled = false;

    /// <summary>
    /// Returns 99 unless the profile already lists more slots; with 120 SaveInfos it returns 120,
    /// so CheckSavePosIsMax compares against the larger figure.
    /// </summary>
    public int MaxSaveNum
    {
        get
        {
            int maxSave = 99;

            // 当存档数量超过预设时返回真实数值
            if (CurProfile.SaveInfos.Count > maxSave)
            {
                return CurProfile.SaveInfos.Count;
            }

            return maxSave;
        }
    }


    /// <summary>
    /// Null whenever RecentSaveIdx is outside SaveList, e.g. -1, or equal to Count after a removal;
    /// Init resets the index to 0 in that case.
    /// </summary>
    public SaveJsonFile CurSave => (CurProfile.RecentSaveIdx < 0 || CurProfile.RecentSaveIdx >= SaveList.Count)
        ? null
        : SaveList[CurProfile.RecentSaveIdx];

    /// <summary>
    /// Only gains feed progress: going from 300 to 800 adds 500 to ShopTaskUnlocked keys 2 and 6
    /// (capped at 5000 and 10000) and to the money achievement. Spending never lowers them, and
    /// MoneyChanged fires with the old and new values in either direction.
    /// </summary>
    public long Money
    {
        get => CurProfile.Money;
        set
        {
            var money = CurProfile.Money;
            CurProfile.Money = value;

            if (value > money)
            {
                AddClothesUnlockNum(2, (int)(value - money));
                AddClothesUnlockNum(6, (int)(value - money));
                
                AchievementSystem.Instance.StatMoney((int)(value - money));
            }

            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.MoneyChanged, money, CurProfile.Money);
        }
    }

    /// <summary>
    /// Reload is raised by LoadCurSave so systems pick up a newly loaded slot. UpdateSave is raised
    /// by UpdateCurSave with the list, profile and current index, so systems write their state into
    /// the save before it goes to disk.
    /// </summary>
    public System.Action<ProfileJsonFile, SaveJsonFile> Reload;
    public System.Action<List<SaveJsonFile>, ProfileJsonFile, int> UpdateSave;

    /// <summary>
    /// Reads CurProfile.Bag on every access, so after CurProfile.Bag ??= new(...) this returns the
    /// new dictionary.
    /// </summary>
    public Dictionary<int, int> Bag => CurProfile.Bag;


    /// <summary>
    /// A second SaveSystem frees itself and keeps the first as Instance. ProcessMode Always lets
    /// the autosave and backup timers in _Process keep running while the tree is paused.
    /// </summary>
    public override void _Ready()
    {
        var sb = new Stopwatch();
        sb.Start();
        if (Instance != null)
        {
            QueueFree();
            return;
        }

        Instance = this;
        Init();
        IsAutoSaving = true;
        ProcessMode = ProcessModeEnum.Always;
        sb.Stop();

        Log.Debug($"[SaveSystem] ready time {sb.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// _lastSavedUnixTime starts at 0, so the first _Process frame with autosave on saves at once.
    /// </summary>
    public bool IsAutoSaving;
    private double _lastSavedUnixTime;
    /// <summary>
    /// Locales with their own theme file; every other locale uses theme_base.
    /// </summary>
    private readonly List<string> _validLocaleFontTheme = new() { "ja", "zh_TW", "ko" };

    /// <summary>
    /// Autosave uses wall-clock seconds, so a save happens on the first frame more than 10 seconds
    /// after the last one. The backup timer instead adds frame deltas and resets to 0 on reaching
    /// the cycle, so it fires after each 3600 seconds of frames.
    /// </summary>
    public override void _Process(double delta)
    {
        // 每10s保存一次存档
        if (IsAutoSaving)
        {
            if (Time.GetUnixTimeFromSystem() - _lastSavedUnixTime > 10)
            {
                SaveCurSave();
                _lastSavedUnixTime = Time.GetUnixTimeFromSystem();
            }
        }

        if (_curBackupDeltaTime < backupCycleTime)
        {
            _curBackupDeltaTime += delta;
            if (_curBackupDeltaTime >= backupCycleTime)
            {
                _curBackupDeltaTime = 0f;
                BackupSaveData();
            }
        }
    }

    /// <summary>
    /// Loads the existing profile and slots when both the folder and profile file exist. If that
    /// yields at least one slot it loads it and returns; otherwise it creates the folder, may offer
    /// the demo inherit window, and then builds a new save.
    /// </summary>
    private void Init()
    {
        // save folder exist
        if (DirAccess.DirExistsAbsolute(SaveFolderPath) && FileAccess.FileExists(_profileFilePath))
        {
            GD.Print("SaveSystem.Init UserDataDir: " + OS.GetUserDataDir());

            GD.Print("SaveSystem.Init profileFilePath: " + _profileFilePath);
            // The release flag decides decryption: release profiles are read as AES text, demo
            // profiles as plain JSON.
            CurProfile = ReadJson<ProfileJsonFile>(_profileFilePath, CheckIsRelease());

            // 对存档进行兼容处理
            SaveDataCompatibility();

            SaveList = new List<SaveJsonFile>();

            // Iterates a copy so entries can be removed from SaveInfos inside the loop.
            foreach (var saveInfo in CurProfile.SaveInfos.ToList())
            {
                // A missing file's entry is dropped as DeleteSave drops one, so SaveList and
                // SaveInfos keep lining up for index-based code such as SaveCurSave.
                if (FileAccess.FileExists(_saveFilePath + saveInfo.SaveNameId.ToString()))
                {
                    var save = ReadJson<SaveJsonFile>(_saveFilePath + saveInfo.SaveNameId.ToString(),
                        CheckIsRelease());
                    SaveList.Add(save);
                }
                else
                {
                    GD.PushError("SaveFile not found: " + _saveFilePath + saveInfo.SaveNameId);
                    if (CurProfile.RecentSaveIdx > SaveList.Count)
                        CurProfile.RecentSaveIdx--;
                    CurProfile.SaveInfos.Remove(saveInfo);
                }
            }
            
            // With no readable slot the method falls through; the profile file still exists, so
            // CreateNewProfile keeps the loaded CurProfile and only adds a fresh slot.
            if (SaveList.Count > 0)
            {
                // An out-of-range RecentSaveIdx is reset to the first slot and written back before
                // loading.
                if (CurSave == null)
                {
                    CurProfile.RecentSaveIdx = 0; 
                    SaveCurrentProfile();
                }

                LoadCurSave();
                return;
            }
        }

        // Ensures the folder exists before any write below.
        DirAccess.MakeDirRecursiveAbsolute(SaveFolderPath);

        // CurProfile is still null only when no release profile was read this run; a demo profile
        // must exist to inherit from.
        if (DemoSaveInheritEnabled && CurProfile == null && CheckIsRelease() &&
            DirAccess.DirExistsAbsolute(DemoSaveFolderPath) &&
            FileAccess.FileExists($"{DemoSaveFolderPath}{ProfileFileName}"))
        {
            // The window is shown, then autosave and the tree are paused while it is open;
            // CreateNewProfile still runs below so a profile exists in memory meanwhile.
            var saveInherit = GD.Load<PackedScene>("res://ui/save_inherit_window.tscn").Instantiate();
            GetTree().GetCurrentScene().AddChild(saveInherit);

            IsAutoSaving = false;
            GetTree().Paused = true;
        }

        CreateNewProfile();
    }

    /// <summary>
    /// Builds a default profile only when no profile file exists; otherwise it keeps whatever
    /// CurProfile holds. Either way SaveList is reset and one new slot is created.
    /// </summary>
    public void CreateNewProfile()
    {
        if (FileAccess.FileExists(_profileFilePath) == false)
        {
            CurProfile = new ProfileJsonFile();

            // Screens 1200 pixels high or less start with the Small window (840x840).
            if (DisplayServer.ScreenGetSize().Y <= 1200)
                CurProfile.WindowSize = WindowSizeType.Small;

            // Count() is 7, so i runs from 2 to 8 and reads array entry i-2, e.g. i = 2 gives item
            // 5014 with a maximum of 5000.
            for (var i = 2; i <= ClothesUnlockItemId.Count() + 1; i++)
            {
                var progress = new ShopDecorationUnlockInfo
                {
                    CurUnlockNum = DefaultCurUnlockNum[i - 2], MaxUnlockNum = ClothesMaxUnlockNum[i - 2],
                    UnlockedItemId = ClothesUnlockItemId[i - 2], Condition = ""
                };
                CurProfile.ShopTaskUnlocked.TryAdd(i, progress);
            }
        }

        SaveList = new List<SaveJsonFile>();
        CreateNewSave();
    }

    /// <summary>
    /// Fills fields that older profile files may lack and unlocks 501 and 502, the same ids
    /// ApplySkinDict uses for the default upper and lower parts.
    /// </summary>
    private void SaveDataCompatibility()
    {
        if (CurProfile.GuestTaskData == null)
        {
            CurProfile.GuestTaskData = new GuestTaskData();
        }

        if (CurProfile.Unlocked == null)
        {
            CurProfile.Unlocked = new Dictionary<int, bool>();
        }

        CurProfile.Unlocked.TryAdd(501, true);
        CurProfile.Unlocked.TryAdd(502, true);
    }

    /// <summary>
    /// A key missing from ShopTaskUnlocked is ignored. Example: key 3 at 9 of 10 plus 3 becomes 10.
    /// </summary>
    public void AddClothesUnlockNum(int index, int value)
    {
        // index is the ShopTaskUnlocked key (2 to 8); progress stops at its maximum.
        if (CurProfile.ShopTaskUnlocked.TryGetValue(index, out var progress))
            progress.CurUnlockNum = Math.Min(progress.CurUnlockNum + value, progress.MaxUnlockNum);
    }

    /// <summary>
    /// 切换语言
    /// </summary>
    public void ChangeLocale()
    {
        // Sets the translation locale first, then swaps the root theme so the font suits the
        // language.
        TranslationServer.SetLocale(CurProfile.locale);
        var fontThemeTarget = "base"; //默认
        if (_validLocaleFontTheme.Contains(CurProfile.locale)) fontThemeTarget = CurProfile.locale;
        var theme = ResourceLoader.Load<Theme>($"res://themes/theme_{fontThemeTarget}.tres",
            cacheMode: ResourceLoader.CacheMode.Reuse); //主题   
        GetTree().Root.Theme = theme; //主题  

        // HUD may not exist yet during startup loading, so the theme update is skipped then.
        if (HUD.Instance != null)
            HUD.Instance.UpdateWindowTheme();
    }

    // 切换消耗品数量
    public void AddConsumable(int id, int count)
    {
        // A new id stores the count as given; an existing id adds to it. Example: 2 plus -3 gives
        // -1, and the entry is then removed instead of kept negative.
        if (!CurProfile.Consumables.TryAdd(id, count))
        {
            CurProfile.Consumables[id] += count;
        }

        if (CurProfile.Consumables[id] <= 0)
        {
            CurProfile.Consumables.Remove(id);
        }

        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ConsumableChanged);
    }

    // 捡起物品, 此处可添加成就等逻辑
    public void CollectItem(GameItem gameItem)
    {
        // Dispatches on category; an unknown category does nothing. Decoration, drawing, toy,
        // junk, auto and note pickups save at once, while coin bags, coupons and sundries wait for
        // the next autosave.
        GD.Print($"item collected. id: {gameItem.id} price: {gameItem.PriceWithOff()} category: {gameItem.category}");
        switch (gameItem.category)
        {
            case "food":
            {
                // Food has an effect only while the player exists and is in the wild; otherwise
                // the pickup changes nothing.
                if (Player.Instance != null && Player.Instance.IsInWild)
                {
                    Player.Instance.AddStomachPointMax(gameItem);
                    Player.Instance.StomachPoint += gameItem.meal;
                    Player.Instance.AddAttributeViaFoodOrToy(gameItem);
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerBuyFood, gameItem.id);

                    AchievementSystem.Instance.StatFeedNum();
                }

                break;
            }
            case "coin_bag":
            case "big_coin_bag":

                // Goes through the Money setter so the gain also feeds unlock progress and
                // achievements.
                Money += gameItem.PriceWithOff();
                break;

            case "decoration":
            {
                CurProfile.Unlocked ??= new Dictionary<int, bool>();
                // Furniture ids map to a zero-based index, e.g. 6003 gives 2. The flag is true
                // before the first collection because the TryAdd below has not run yet.
                if (gameItem.id is >= 6001 and <= 6999)
                {
                    var itemIdx = gameItem.id - 6001;
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.HomeDecorationChanged, itemIdx,
                        !CurProfile.Unlocked.ContainsKey(gameItem.id));
                    SoundSystem.Instance.PlaySound("player/Act_ChangeFurniture.wav");
                    AchievementSystem.Instance.CheckClothesCollect();
                }

                // Ids 5013–5999 count as clothes and 6001–6999 as furniture; a decoration id
                // outside both ranges has no effect.
                if (gameItem.id is (>= 6001 and <= 6999) or (>= 5013 and <= 5999))
                {
                    var firstCollect = CurProfile.Unlocked.TryAdd(gameItem.id, true);

                    if (gameItem.id / 1000 == 5)
                    {
                        // Progress rises on every pickup, not only on the first, for key 3 (item
                        // 5016, maximum 10) here and key 4 (item 5019, maximum 10) below.
                        AddClothesUnlockNum(3, 1);

                        var redPoint = $"root/bag/cloth/{gameItem.subCategory}/{gameItem.id}";
                        RedPointSystem.Instance.AddRedPointNumber(redPoint);
                    }
                    else if (gameItem.id / 1000 == 6)
                    {
                        AddClothesUnlockNum(4, 1);


                        var redPoint = $"root/bag/furniture/{gameItem.subCategory}/{gameItem.id}";
                        RedPointSystem.Instance.AddRedPointNumber(redPoint);
                    }

                    // Collection red point and BagChanged fire only on the first time this id is
                    // collected.
                    if (firstCollect)
                    {
                        RedPointSystem.Instance.AddRedPointNumber($"root/collection/item/{gameItem.id}");
                        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.BagChanged);
                    }

                    SaveCurSave();
                }

                break;
            }

            case "drawing":
            {
                CurProfile.Unlocked ??= new Dictionary<int, bool>();
                // Drawings are both unlocked and counted, so a repeat pickup raises the bag count
                // without a new unlock.
                CurProfile.Unlocked.TryAdd(gameItem.id, true); //图纸解锁

                // Bag reads CurProfile.Bag, so the null replacement has to happen here before Bag
                // is used.
                CurProfile.Bag ??= new Dictionary<int, int>();
                Bag.TryAdd(gameItem.id, 0);
                Bag[gameItem.id] += 1;
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.BagChanged);

                RedPointSystem.Instance.AddRedPointNumber($"root/bag/drawing/{gameItem.id}");

                SaveCurSave();
                break;
            }

            case "toy":
                CurProfile.Unlocked ??= new Dictionary<int, bool>();
                // The collection red point is added only on first unlock; every pickup adds one
                // consumable and a toy red point.
                var val = CurProfile.Unlocked.TryAdd(gameItem.id, true); //解锁新玩具
                if (val)
                {
                    RedPointSystem.Instance.AddRedPointNumber($"root/collection/item/{gameItem.id}");
                }

                Instance.AddConsumable(gameItem.id, 1);
                RedPointSystem.Instance.AddRedPointNumber($"root/toy/{gameItem.id}");
                SaveCurSave();
                break;

            case "junk":
                // Junk counts toward the guest task only when a guest has visited and been
                // greeted, the task is JunkRecycle, the id matches the tier's target and the count
                // is below its maximum; otherwise it goes into the bag.
                var gained = false;

                if (CurProfile.GuestTaskData.IsGuestVisited)
                {
                    if (CurProfile.GuestTaskData.IsGreetingTriggered)
                    {
                        if (CurProfile.GuestTaskData.TaskType == GuestTaskType.JunkRecycle)
                        {
                            // The tier is chosen on first need from the guest-room encounter
                            // count, falling back to the last tier: 3 encounters with 2 tiers
                            // gives tier index 1.
                            if (CurProfile.GuestTaskData.EventTierData == null)
                            {
                                if (!GameData.Instance.TryFindEvent(CurProfile.GuestTaskData.EventConfigId,
                                        out var act))
                                {
                                    GD.PushError(
                                        $"EventConfigId {CurProfile.GuestTaskData.EventConfigId} is invalid");
                                    // This break leaves the whole switch, so the item is neither
                                    // bagged nor unlocked nor saved.
                                    break;
                                }

                                var encounterNum =
                                    CurProfile.GuestRoomEncounterNums.GetValueOrDefault(act.id);
                                CurProfile.GuestTaskData.EventTierData = encounterNum < act.junkTierDataList.Count
                                    ? act.junkTierDataList[encounterNum]
                                    : act.junkTierDataList[^1];
                            }


                            if (CurProfile.GuestTaskData.EventTierData.JunkTaskId == gameItem.id &&
                                CurProfile.GuestTaskData.CurItemCount <
                                CurProfile.GuestTaskData.MaxItemCount)
                            {
                                gained = true;
                            }
                        }
                    }
                }

                if (gained)
                {
                    CurProfile.GuestTaskData.CurItemCount++;
                    SoundSystem.Instance.PlaySound("visit/Act_NPC_Visit_Progress.wav", 6);
                }
                else
                {
                    CurProfile.Bag ??= new Dictionary<int, int>();
                    Bag.TryAdd(gameItem.id, 0);
                    Bag[gameItem.id] += 1;
                    RedPointSystem.Instance.AddRedPointNumber($"root/bag/misc/{gameItem.id}");
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.BagChanged);
                }

                CurProfile.Unlocked ??= new Dictionary<int, bool>();
                // Junk is marked as collected whether it went to the task or to the bag.
                var secondCollect = CurProfile.Unlocked.TryAdd(gameItem.id, true);
                if (secondCollect)
                {
                    RedPointSystem.Instance.AddRedPointNumber($"root/collection/item/{gameItem.id}");
                }

                SaveCurSave();
                break;

            // Coupons share the drawing red point path and are not saved immediately.
            case "coupon":
            {
                CurProfile.Unlocked ??= new Dictionary<int, bool>();
                CurProfile.Unlocked.TryAdd(gameItem.id, true);

                CurProfile.Bag ??= new Dictionary<int, int>();
                Bag.TryAdd(gameItem.id, 0);
                Bag[gameItem.id] += 1;
                RedPointSystem.Instance.AddRedPointNumber($"root/bag/drawing/{gameItem.id}");
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.BagChanged);
                break;
            }
            case "auto":
            {
                CurProfile.Unlocked ??= new Dictionary<int, bool>();
                CurProfile.Unlocked.TryAdd(gameItem.id, true);
                SaveCurSave();
                break;
            }
            // Sundries are only counted in the bag; they get no Unlocked entry and so no
            // collection red point.
            case "sundries":
            {
                CurProfile.Bag ??= new Dictionary<int, int>();
                Bag.TryAdd(gameItem.id, 0);
                Bag[gameItem.id] += 1;
                RedPointSystem.Instance.AddRedPointNumber($"root/bag/misc/{gameItem.id}");
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.BagChanged);
                break;
            }
            case "note":
            {
                CurProfile.Unlocked ??= new Dictionary<int, bool>();
                CurProfile.Unlocked.TryAdd(gameItem.id, true);
                SaveCurSave();
                break;
            }
        }
    }


    // 对各个系统设置刷新数据
    private void LoadCurSave()
    {
        // Subscribers receive CurSave, which is null if RecentSaveIdx is out of range.
        Reload?.Invoke(CurProfile, CurSave);
        Log.Debug("SaveSystem.Init set locale to " + CurProfile.locale);
        ChangeLocale();
    }

    // 切换存档
    public void SwitchSave(int saveIdx)
    {
        // Saving first sends the outgoing slot's state through UpdateSave to its own file before
        // the index changes.
        SaveCurSave();
        CurProfile.RecentSaveIdx = saveIdx;
        SaveCurrentProfile();
        LoadCurSave();
    }

    // 删除存档
    public void DeleteSave(int saveIdx)
    {
        // Only the upper bound is checked here.
        if (saveIdx >= CurProfile.SaveInfos.Count)
        {
            Log.Error("[SaveSystem] invalid input saveIdx bigger than CurProfile.SaveInfos.Count");
            return;
        }

        // The file id is read before the removals below shift the indices.
        var deleteSaveNameId = CurProfile.SaveInfos[saveIdx].SaveNameId;
        SaveList.RemoveAt(saveIdx);
        CurProfile.SaveInfos.RemoveAt(saveIdx);
        // An empty list gets a fresh slot through CreateNewSave, which also loads it.
        if (SaveList.Count == 0)
        {
            GD.PrintErr("save deleted empty");
            CreateNewSave();
        }
        else if (CurProfile.RecentSaveIdx >= saveIdx)
        {
            //索引减小
            CurProfile.RecentSaveIdx = Math.Max(CurProfile.RecentSaveIdx - 1, 0);
            SaveCurrentProfile();
            LoadCurSave();
        }

        // The file is removed last, after the in-memory lists and profile have been updated.
        if (FileAccess.FileExists(_saveFilePath + deleteSaveNameId.ToString()))
        {
            DirAccess.RemoveAbsolute(_saveFilePath + deleteSaveNameId.ToString());
        }
        else
        {
            GD.PrintErr("unable to find save file: " + _saveFilePath + deleteSaveNameId);
        }
    }

    // 对新创建的存档,重制数据
    public string NewRandomFirstEggoGene()
    {
        // Picks one random gene with rare 3 for each part. Skin colour is stored as an id and
        // turned into the pair of indices that GeneParts uses.
        var res = new PlayerAdultSkin.GeneParts();

        var commonSkinColors = GameData.Instance.FilterGene(gene => gene.rare == 3 && gene.part == "skin_color");
        var skinColorGene = MathUtils.RandomSelect(commonSkinColors);
        Log.Debug($"[SaveSystem.NewRandomFirstEggoGene] skinColorGeneId: {skinColorGene.id}");
        var (skinColorGeneIndex, skinColorDarkGeneIndex) = PlayerAdultSkin.FindSkinColorById(skinColorGene.id);
        res.skinColor = skinColorGeneIndex;
        res.skinColorDark = skinColorDarkGeneIndex;
        var faceTraits = GameData.Instance.FilterGene(gene => gene.rare == 3 && gene.part == "face_trait");
        var faceTrait = MathUtils.RandomSelect(faceTraits);
        res.faceTrait = faceTrait.geneIndex;
        var ears = GameData.Instance.FilterGene(gene => gene.rare == 3 && gene.part == "ear");
        var ear = MathUtils.RandomSelect(ears);
        res.ear = ear.geneIndex;
        var eyes = GameData.Instance.FilterGene(gene => gene.rare == 3 && gene.part == "eye");
        var eye = MathUtils.RandomSelect(eyes);
        res.eye = eye.geneIndex;
        res.eyeColor = eye.colorIndex;
        var cheeks = GameData.Instance.FilterGene(gene => gene.rare == 3 && gene.part == "cheek");
        var cheek = MathUtils.RandomSelect(cheeks);
        res.cheek = cheek.geneIndex;
        res.cheekColor = cheek.colorIndex;
        var mouths = GameData.Instance.FilterGene(gene => gene.rare == 3 && gene.part == "mouth");
        var mouth = MathUtils.RandomSelect(mouths);
        res.mouth = mouth.geneIndex;
        Log.Debug($"[SaveSystem.NewRandomFirstEggoGene] parts: {res}");

        return GeneUtils.PartsToGeneString(res);
    }

    public string NewRandomLobbyNPCGene(int npcIndex)
    {
        var res = new PlayerAdultSkin.GeneParts();
        // NPC 0 always gets skin colour 10 with a dark value from GD.RandRange, which includes
        // both ends (0, 1 or 2).
        if (npcIndex == 0)
        {
            res.skinColor = 10;
            res.skinColorDark = GD.RandRange(0, 2);
        }
        else
        {
            // The other NPCs get one of six fixed skin/dark pairs; Random.Shared.Next excludes its
            // upper bound, so 0 to 5 covers every case.
            switch (Random.Shared.Next(0, 6))
            {
                case 0:
                    res.skinColor = 4;
                    res.skinColorDark = 2;
                    break;
                case 1:
                    res.skinColor = 4;
                    res.skinColorDark = 0;
                    break;
                case 2:
                    res.skinColor = 3;
                    res.skinColorDark = 2;
                    break;
                case 3:
                    res.skinColor = 3;
                    res.skinColorDark = 0;
                    break;
                case 4:
                    res.skinColor = 8;
                    res.skinColorDark = 2;
                    break;
                case 5:
                    res.skinColor = 8;
                    res.skinColorDark = 0;
                    break;
            }
        }

        {
            // Upper bounds are exclusive throughout: ear 1–5, eye colour 0–5, cheek and mouth 0–2,
            // cheek colour 0–17, face trait 0–2.
            res.ear = Random.Shared.Next(1, 6);
            //1 meow 2 pug 3 devil 4 liandao 5bear
        }
        {
            res.eye = Random.Shared.GetItems(new[] { 4, 5, 8, 9 }, 1).First();
            res.eyeColor = Random.Shared.Next(0, 6);
        }
        {
            res.cheek = Random.Shared.Next(0, 3);
            res.cheekColor = Random.Shared.Next(0, 18);
            //甜甜 甜酷 甜心
        }
        {
            res.mouth = Random.Shared.Next(0, 3);
        }
        {
            res.faceTrait = Random.Shared.Next(0, 3);
        }

        return GeneUtils.PartsToGeneString(res);
    }

    // 需要给每档save创建不同的大厅Eggo
    public LobbyNPCInfo NewRandomLobbyNPCInfo(int npcIndex)
    {
        // Picks name and intro keys numbered 1–10 and each stat from 1 to 3.
        var index = Random.Shared.Next(1, 11);
        var res = new LobbyNPCInfo
        {
            name = $"LobbyNPCName{index}",
            introduction = $"LobbyNPCIntro{index}",
            gene = NewRandomLobbyNPCGene(npcIndex),
            strength = Random.Shared.Next(1, 4),
            intelligence = Random.Shared.Next(1, 4),
            charm = Random.Shared.Next(1, 4),
            fortune = Random.Shared.Next(1, 4)
        };

        return res;
    }

    /// <summary>
    /// Replaces the lobby with six NPCs and stamps the refresh time in whole Unix seconds; NPC 0
    /// uses the fixed skin branch of NewRandomLobbyNPCGene.
    /// </summary>
    public void RefreshLobbyNPC(SaveJsonFile save)
    {
        save.lastLobbyRefreshTime = (long)Time.GetUnixTimeFromSystem();
        save.LobbyNPCs = new LobbyNPCInfo[6];

        for (int i = 0; i < 6; i++)
        {
            save.LobbyNPCs[i] = NewRandomLobbyNPCInfo(i);
        }
    }

    /// <summary>
    /// Refreshes the current slot and writes it straight away.
    /// </summary>
    public void RefreshLobbyNPC()
    {
        RefreshLobbyNPC(CurSave);
        SaveCurSave();
    }

    /// <summary>
    /// Splits the gene into parts and looks up a gene id for each; a part counts as new only when
    /// its TryAdd succeeds. Returns true if any part was new, and adds red points only for first
    /// unlocks.
    /// </summary>
    public bool CheckNewGeneUnlock(string newGene)
    {
        var is_new = false;
        var parts = GeneUtils.SplitGeneParts(newGene);

        // skin color gene
        if (PlayerAdultSkin.TryFindSkinColorGene(parts.skinColor, parts.skinColorDark, out var geneId))
        {
            if (CurProfile.GeneUnlocked.TryAdd(geneId, true))
            {
                is_new = true;
                RedPointSystem.Instance.AddRedPointNumber($"root/collection/gene/skin_color/{geneId}");
            }
        }

        // ear gene
        if (PlayerAdultSkin.TryFindEarGene(parts.ear, geneId, out var earGeneId))
        {
            if (CurProfile.GeneUnlocked.TryAdd(earGeneId, true))
            {
                is_new = true;
            }
        }

        if (CurProfile.EarGeneUnlocked.TryAdd(parts.ear, true))
        {
            is_new = true;
            RedPointSystem.Instance.AddRedPointNumber($"root/collection/gene/ear/{parts.ear}");
        }

        // eye gene
        if (PlayerAdultSkin.TryFindEyeGene(parts.eye, parts.eyeColor, out var eyeGeneId))
        {
            if (CurProfile.GeneUnlocked.TryAdd(eyeGeneId, true))
            {
                is_new = true;
                RedPointSystem.Instance.AddRedPointNumber($"root/collection/gene/eye/{eyeGeneId}");
            }
        }

        // cheek gene
        if (PlayerAdultSkin.TryFindCheekGene(parts.cheek, parts.cheekColor, out var cheekGeneId))
        {
            if (CurProfile.GeneUnlocked.TryAdd(cheekGeneId, true))
            {
                is_new = true;
                RedPointSystem.Instance.AddRedPointNumber($"root/collection/gene/cheek/{cheekGeneId}");
            }
        }

        // mouth gene
        if (PlayerAdultSkin.TryFindMouthGene(parts.mouth, out var mouthGeneId))
        {
            if (CurProfile.GeneUnlocked.TryAdd(mouthGeneId, true))
            {
                is_new = true;
                RedPointSystem.Instance.AddRedPointNumber($"root/collection/gene/mouth/{mouthGeneId}");
            }
        }

        return is_new;
    }

    /// <summary>
    /// SaveNameId is the lowest free id below the slot count, or the count itself: ids {0,2,3} give
    /// 1, ids {0,1,2} give 3. The SaveInfo is added and the profile written before the SaveJsonFile
    /// joins SaveList at the same index and is written by SaveCurSave.
    /// </summary>
    public void CreateNewSave()
    {
        var newSaveInfo = new SaveInfo();
        newSaveInfo.SaveNameId = CurProfile.SaveInfos.Count;
        for (var i = 0; i < CurProfile.SaveInfos.Count; i++)
        {
            if (CurProfile.SaveInfos.Any(saveInfo => saveInfo.SaveNameId ==
                                                     i))
                continue;
            newSaveInfo.SaveNameId = i;
            break;
        }

        newSaveInfo.SaveCreatedTime = Time.GetDatetimeStringFromSystem();
        CurProfile.SaveInfos.Add(newSaveInfo);
        CurProfile.RecentSaveIdx = CurProfile.SaveInfos.Count - 1;
        SaveCurrentProfile();

        var newSave = new SaveJsonFile();
        // Each new slot gets a random starting gene instead of the class default.
        newSave.Gene = NewRandomFirstEggoGene();
        Log.Debug("[SaveSystem.CreateNewSave] New save gene: " + newSave.Gene);
        newSave.lastLobbyRefreshTime = (long)Time.GetUnixTimeFromSystem();

        SaveList.Add(newSave);

        LoadCurSave();
        SaveCurSave();
    }

    //云存档接受新存档
    public void CreateNewSaveForLobby(SaveJsonFile saveJson)
    {
        var newSaveInfo = new SaveInfo();
        newSaveInfo.SaveNameId = CurProfile.SaveInfos.Count;
        for (var i = 0; i < CurProfile.SaveInfos.Count; i++)
        {
            if (CurProfile.SaveInfos.Any(saveInfo => saveInfo.SaveNameId == i))
                continue;
            newSaveInfo.SaveNameId = i;
            break;
        }

        newSaveInfo.SaveCreatedTime = Time.GetDatetimeStringFromSystem();
        CurProfile.SaveInfos.Add(newSaveInfo);
        CurProfile.RecentSaveIdx = CurProfile.SaveInfos.Count - 1;
        SaveCurrentProfile();

        var newSave = saveJson;
        newSave.lastLobbyRefreshTime = (long)Time.GetUnixTimeFromSystem();

        SaveList.Add(newSave);

        LoadCurSave();
        SaveCurSave();

        AchievementSystem.Instance.CheckGene();
    }

    // 保存Profile和存档Save
    public void SaveCurSave()
    {
        // The order matters: UpdateCurSave lets systems fill the save and stamps the time, then
        // the slot file is written, then the profile that indexes it.
        UpdateCurSave();
        WriteSave(CurProfile.RecentSaveIdx);
        SaveCurrentProfile();
        GD.Print("AutoSave Finished");
    }

    // 写入指定存档的文件
    public void WriteSave(int saveIdx)
    {
        // Takes the file name from SaveInfos and the content from SaveList at the same index, so
        // the two lists must stay aligned.
        WriteJson(_saveFilePath + CurProfile.SaveInfos[saveIdx].SaveNameId.ToString(), SaveList[saveIdx], CheckIsRelease());
    }

    // 保存Profile文件
    private void SaveCurrentProfile()
    {
        WriteJson(_profileFilePath, CurProfile, CheckIsRelease());
    }

    // 更新存档：将主要数值更新到用于存储的Save
    private void UpdateCurSave()
    {
        // Subscribers run before the timestamp, and CurSave must be non-null here.
        UpdateSave?.Invoke(SaveList, CurProfile, CurProfile.RecentSaveIdx);
        CurSave.LastSavedTime = Time.GetDatetimeStringFromSystem();
        GD.Print("Save updated, last save time is: " + CurSave.LastSavedTime);
    }

    // 读取json文件
    private static T ReadJson<T>(string path, bool useAes = false)
    {
        using Godot.FileAccess profileFile = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read);
        // Reads line by line, decrypting each line when asked, and joins the results. WriteJson
        // stores one line per file, so an encrypted file decrypts as a single block.
        string content = "";
        while (profileFile.GetPosition() < profileFile.GetLength())
        {
            if (useAes)
            {
                content += AesDecryption(profileFile.GetLine());
            }
            else
            {
                content += profileFile.GetLine();
            }
        }

        return JsonConvert.DeserializeObject<T>(content);
    }

    // 写入json文件
    private static void WriteJson<T>(string path, T jsonFile, bool useAes = false)
    {
        // Serializes, optionally encrypts to one Base64 line, then opens in Write mode, which
        // replaces the old contents.
        var saveContent = JsonConvert.SerializeObject(jsonFile);
        if (useAes)
        {
            saveContent = AesEncryption(saveContent);
        }

        using Godot.FileAccess saveFile = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write);
        saveFile.StoreLine(saveContent);
    }

    // 笔记存档
    public void SaveNote(int id, string value)
    {
        // Adds or overwrites the note in memory only; it reaches disk on the next save.
        CurSave.dictNote[id] = value;
    }


    public string GetNoteString(int id)
    {
        if (CurSave.dictNote.TryGetValue(id, out var note))
        {
            return note;
        }

        // Missing notes read as an empty string, not null.
        return string.Empty;
    }

    //深拷贝通用实现！
    public static T DeepCopy<T>(T obj)
    {
        //序列化成json字符串
        var str = JsonConvert.SerializeObject(obj);
        //返序列化成新对象
        return JsonConvert.DeserializeObject<T>(str);
    }

    /// <summary>
    /// A non-empty dictionary is applied part by part; an empty one, as in a new save, gets the
    /// default parts 501, 502, 1001, 2001 and 3001.
    /// </summary>
    public void ApplySkinDict(PlayerAdultSkin skin,
        Dictionary<PlayerAdultSkin.PlayerAdultSkinPart, int> skinDict)
    {
        if (skinDict.Count > 0)
        {
            foreach (var (k, v) in skinDict)
            {
                skin.SetAdultPartId(k, v);
            }
        }
        else // 空时装数据，新存档的情况，设置默认时装
        {
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, 501);
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, 502);
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor, 1001);
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Face, 2001);
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mask, 3001);
        }
    }

    // 解锁更多的存档位置
    public bool UnlockSaveLimit(int cost)
    {
        // Checks run in order: slot cap first, then money with a tip shown, then the cost is
        // deducted through the Money setter and the slot count raised. The caller supplies the
        // cost, normally from GetUnlockSaveCost.
        if (CheckSavePosIsMax()) return false;

        //钱数不够返回false
        if (Money < cost)
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips, Tr("NotEnoughMoneyTips"));
            return false;
        }

        Instance.Money -= cost; //扣钱
        CurProfile.UnlockedSaveCount += 1;
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.OnSaveLimitUnlocked);
        return true;
    }

    // 对歌剧院生成家族序列
    public List<GenerationData> GetFamilyListByIndex(int index, int num)
    {
        // Returns page index of size num over past generations plus the current eggo, which sits
        // at position Marriages.Count. With 3 marriages, index 0 and num 5 gives marriages
        // numbered 1–3, the current eggo as 4, then stops; index 1 gives an empty list.
        var list = new List<GenerationData>();
        var max = CurSave.Marriages.Count;
        var curPos = index * num;
        for (var i = 0; i < num; ++i)
        {
            if (curPos > max)
            {
                break;
            }

            if (curPos < max)
            {
                var marriage = CurSave.Marriages[curPos];
                var generationData = new GenerationData
                {
                    no = curPos + 1,
                    steamId = marriage.SteamId,
                    growUp = true,
                    myEggoName = marriage.MyEggoName,
                    myEggoGene = marriage.MyEggoGene,
                    marriageGene = marriage.MarriageGene,
                    marriageName = marriage.MarriageName,
                    SkinDict = marriage.SkinDict,
                    MarriageSkinDict = marriage.MarriageSkinDict,
                };
                list.Add(generationData);
            }
            else if (curPos == max)
            {
                var generationData = new GenerationData
                {
                    no = curPos + 1,
                    growUp = Instance.CurSave.CurrentPhase == (int)Player.PlayerPhase.Adult,
                    myEggoName = Instance.CurSave.Name,
                    myEggoGene = Instance.CurSave.Gene,
                    SkinDict = Instance.CurSave.SkinDict
                };
                list.Add(generationData);
            }

            ++curPos;
        }

        return list;
    }

    // 解锁档位的下一价格信息
    public int GetUnlockSaveCost()
    {
        // Prices the next slot: 5 unlocked gives slot 6 at 500, 20 gives slot 21 at 100000. Slot
        // 22 and beyond, and any number missing from the table, also return 100000.
        var cellIndex = CurProfile.UnlockedSaveCount + 1;
        if (cellIndex >= 22) return 100000;

        if (SaveCellPrice.TryGetValue(cellIndex, out var cost))
        {
            return cost;
        }

        return 100000;
    }

    public bool CheckNeedBuySavePos()
    {
        // True once every unlocked slot is in use, e.g. 5 unlocked and 5 saves.
        return CurProfile.UnlockedSaveCount <= SaveList.Count;
    }

    public bool CheckSavePosIsMax()
    {
        // Compared with MaxSaveNum, which is normally 99.
        return CurProfile.UnlockedSaveCount >= MaxSaveNum;
    }

    // 设置该道具为新的解锁道具
    public void SetNewPast(int itemId)
    {
        CurProfile.SetItemNewPast.Add(itemId);
    }

    // 检查该道具为否为新解锁道具
    public bool CheckIsNewPast(int itemId)
    {
        return CurProfile.SetItemNewPast.Contains(itemId);
    }

    // 设置该道具为已使用道具
    public void SetUsedItems(int itemId)
    {
        CurProfile.SetUsedItems.Add(itemId);
    }

    // 设置新名字
    public void SetNewName(string newName)
    {
        // The filtered name is stored in the current slot; it is written on the next save.
        CurSave.Name = SensitiveWordSystem.Instance.FilterWord(newName);
    }

    // 判断是否为正式版
    public static bool CheckIsRelease()
    {
        return Main.CheckIsRelease();
    }

    // ========= 继承Demo的存档数据 =========

    public void InheritDemoSaveData()
    {
        // Copies the demo folder over the release folder and reads the copies without AES, since
        // demo files are plain. Each slot is then rewritten encrypted, missing entries are
        // dropped, and a new slot is created; its write also saves the profile in release format.
        CopyFiles(DemoSaveFolderPath, ReleaseSaveFolderPath);

        if (DirAccess.DirExistsAbsolute(SaveFolderPath) && FileAccess.FileExists(_profileFilePath))
        {
            CurProfile = ReadJson<ProfileJsonFile>(_profileFilePath);

            // 对存档进行兼容处理
            SaveDataCompatibility();

            SaveList = new List<SaveJsonFile>();
            foreach (var saveInfo in CurProfile.SaveInfos.ToList())
            {
                var path = _saveFilePath + saveInfo.SaveNameId.ToString();
                if (FileAccess.FileExists(path))
                {
                    var save = ReadJson<SaveJsonFile>(path);
                    SaveList.Add(save);
                    WriteJson(path, save, true);
                }
                else
                {
                    GD.PushWarning("SaveFile not found: " + path);
                    CurProfile.SaveInfos.Remove(saveInfo);
                }
            }

            CurProfile.step = 0;
            // 直接开启新手引导(重建新的存档)
            CreateNewSave();
        }
    }

    /// <summary>
    /// Walks the source folder, recursing into subfolders and copying files to the same relative
    /// path; if the source can't be opened it only prints a message.
    /// </summary>
    private void CopyFiles(string from, string to)
    {
        using var dir = DirAccess.Open(from);
        if (dir != null)
        {
            dir.ListDirBegin();

            var file_name = dir.GetNext();
            while (file_name != "")
            {
                if (dir.CurrentIsDir())
                {
                    CopyFiles($"{from}/{file_name}", $"{to}/{file_name}");
                }
                else
                {
                    DirAccess.CopyAbsolute($"{from}/{file_name}", $"{to}/{file_name}");
                }

                file_name = dir.GetNext();
            }
        }
        else
        {
            GD.Print("CopyFiles fail");
        }
    }

    /// <summary>
    /// Deletes depth-first, files and subfolders before the folder itself, because RemoveAbsolute
    /// can only remove an empty directory.
    /// </summary>
    private void DeleteFiles(string path)
    {
        using var dir = DirAccess.Open(path);
        if (dir != null)
        {
            dir.ListDirBegin();

            var file_name = dir.GetNext();
            while (file_name != "")
            {
                if (dir.CurrentIsDir())
                {
                    DeleteFiles($"{path}/{file_name}");
                }
                else
                {
                    DirAccess.RemoveAbsolute($"{path}/{file_name}");
                }

                file_name = dir.GetNext();
            }

            DirAccess.RemoveAbsolute(path);
        }
    }

    // ========= 更新时自动备份 =========
    private double _curBackupDeltaTime = 0f;
    /// <summary>
    /// Seconds of frame time summed in _Process, so a backup is made after each hour of running.
    /// </summary>
    private int backupCycleTime = 3600;
    private string backupPath = "user://saves/bk/";

    /// <summary>
    /// Release builds only. Backup folders are named with whole Unix seconds, so the smallest name
    /// is the oldest. With five or more present the oldest is deleted before a new one is made,
    /// e.g. folders 100–500 lose 100 and gain the current time.
    /// </summary>
    private void BackupSaveData()
    {
        if (CheckIsRelease())
        {
            if (!DirAccess.DirExistsAbsolute(backupPath))
            {
                DirAccess.MakeDirAbsolute(backupPath);
            }

            var count = 0;
            var minCreatedTime = int.MaxValue;
            using (var dir = DirAccess.Open(backupPath))
            {
                if (dir != null)
                {
                    dir.ListDirBegin();

                    var file_name = dir.GetNext();
                    while (file_name != "")
                    {
                        if (dir.CurrentIsDir())
                        {
                            var time = int.Parse(file_name);
                            if (time < minCreatedTime)
                            {
                                minCreatedTime = time;
                            }

                            ++count;
                        }

                        file_name = dir.GetNext();
                    }
                }

                // 如果超过了指定数量就删掉最早的备份
                if (count >= 5)
                {
                    DeleteFiles($"{backupPath}/{minCreatedTime}");
                }

                // 创建新备份
                var now = ((int)(Time.GetUnixTimeFromSystem())).ToString();
                var newBackupPath = $"{backupPath}/{now}";
                DirAccess.MakeDirAbsolute(newBackupPath);
                CopyFiles(ReleaseSaveFolderPath, $"{newBackupPath}");
            }
        }
    }

    // ========= AES =========


    // 自定义AES密钥，确保安全性可自行更改
    private const string AesPassword = "<AES_PASSWORD>";
    private const string AesSalt = "<AES_SALT>";

    /// <summary>
    /// AES加密
    /// </summary>
    /// <param name="originStr"></param>
    /// <returns></returns>
    private static string AesEncryption(string originStr)
    {
        try
        {
            using var aes = Aes.Create();
            // 使用密码和盐来生成密钥和IV
            var keyDerivation = new Rfc2898DeriveBytes(AesPassword, Encoding.UTF8.GetBytes(AesSalt), 10000,
                HashAlgorithmName.SHA256);
            // PBKDF2 with SHA-256 and 10000 rounds gives the key (KeySize/8 bytes) and then the
            // next BlockSize/8 bytes as the IV, so every call derives the same pair and
            // DecryptString can reverse it.
            aes.Key = keyDerivation.GetBytes(aes.KeySize / 8);
            aes.IV = keyDerivation.GetBytes(aes.BlockSize / 8);

            using var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
            var buff = Encoding.UTF8.GetBytes(originStr);
            using MemoryStream memoryStream = new MemoryStream();
            using (CryptoStream cryptoStream =
                   new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
            {
                // The inner using block must end before ToArray so the final padded block is
                // flushed; ToArray still works on the closed MemoryStream.
                cryptoStream.Write(buff, 0, buff.Length);
            }

            var result = memoryStream.ToArray();
            // Base64 keeps the ciphertext on one text line, which WriteJson stores and ReadJson
            // reads back line by line. Any failure is logged and yields an empty string.
            return Convert.ToBase64String(result);
        }
        catch (Exception e)
        {
            Log.Debug("ASE Encryption Error " + e.Message);
        }

        return string.Empty;
    }

    /// <summary>
    /// AES解密
    /// </summary>
    /// <param name="encryptedStr"></param>
    /// <returns></returns>
    private static string AesDecryption(string encryptedStr)
    {
        try
        {
            using var aes = Aes.Create();
            // 同样使用密码和盐来生成密钥和IV
            var keyDerivation = new Rfc2898DeriveBytes(AesPassword, Encoding.UTF8.GetBytes(AesSalt), 10000,
                HashAlgorithmName.SHA256);
            aes.Key = keyDerivation.GetBytes(aes.KeySize / 8);
            aes.IV = keyDerivation.GetBytes(aes.BlockSize / 8);

            using var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
            // Reverses AesEncryption: Base64 decode, decrypt with the same derived key and IV, and
            // read as UTF-8; any failure yields an empty string.
            var buff = Convert.FromBase64String(encryptedStr);
            using MemoryStream memoryStream = new MemoryStream(buff);
            using CryptoStream cryptoStream =
                new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            using StreamReader reader = new StreamReader(cryptoStream, Encoding.UTF8);
            var result = reader.ReadToEnd();
            return result;
        }
        catch (Exception e)
        {
            Log.Debug("ASE Decryption Error " + e.Message);
        }

        return string.Empty;
    }

    // ========= 存档 =========
    // 存档类型, 对应当前游戏存档的整体该时刻状态
    public class SaveJsonFile
    {
        // 时间相关
        public string LastSavedTime;

        #region 1.婴儿成长数据

        /// <summary>
        /// GetFamilyListByIndex treats the eggo as grown up when this equals
        /// Player.PlayerPhase.Adult.
        /// </summary>
        public int CurrentPhase = 0;

        #endregion

        public string Name = "Eggo";

        public float GrowthPoint = 0f; //成长点数量
        public float StomachPoint = 3f; //已填充肚子数量
        public int StomachPointMax = 10; //影响肚子已填充比例的分母
        public float HealthPoint = 4f;
        public int HealthPointMax = 10;
        public float PooPoint = 2f; //有五个点，显示0-1和1-2的有一个。大便形象这里代表0-1，tips会显示1-2个时变化。
        /// <summary>
        /// Set to the time the object is built; a loaded file's value replaces it.
        /// </summary>
        public double HatchTime = Time.GetUnixTimeFromSystem();
        /// <summary>
        /// Placeholder only; CreateNewSave replaces it with a random gene.
        /// </summary>
        public string Gene = "CCMMucVjXB";
        public int Generation = 1;
        public int Age = 18;
        public float AgePoint = 0f; //增加年龄的计数器
        public int ToyPlayedCnt = 0;
        public float Strength = 1f;
        public float Intelligence = 1f;
        public float Charm = 1f;
        public float Fortune = 1f;
        public float Happy = 0f;
        public long lastLobbyRefreshTime;

        public int SaveMoney = 0; //最近存钱
        public float SaveMoneyFloat = 0f; //最近存钱，用于利息计算

        public Dictionary<PlayerAdultSkin.PlayerAdultSkinPart, int> SkinDict = new();

        /// <summary>
        /// Five default NPCs; RefreshLobbyNPC replaces the array with six.
        /// </summary>
        public LobbyNPCInfo[] LobbyNPCs =
        {
            new LobbyNPCInfo
            {
                name = $"LobbyNPCName1", introduction = $"LobbyNPCIntro1", gene = $"llMmwcVcYA", strength = 1,
                intelligence = 1, charm = 1, fortune = 1
            },
            new LobbyNPCInfo
            {
                name = $"LobbyNPCName2", introduction = $"LobbyNPCIntro2", gene = $"jjNNscVcYA", strength = 2,
                intelligence = 1, charm = 3, fortune = 1
            },
            new LobbyNPCInfo
            {
                name = $"LobbyNPCName3", introduction = $"LobbyNPCIntro3", gene = $"hhnntewcYA", strength = 1,
                intelligence = 3, charm = 1, fortune = 2
            },
            new LobbyNPCInfo
            {
                name = $"LobbyNPCName4", introduction = $"LobbyNPCIntro4", gene = $"KKMmVfwcYB", strength = 2,
                intelligence = 4, charm = 2, fortune = 1
            },
            new LobbyNPCInfo
            {
                name = $"LobbyNPCName5", introduction = $"LobbyNPCIntro5", gene = $"CcmmTewcYB", strength = 1,
                intelligence = 2, charm = 1, fortune = 1
            },
        };

        /// <summary>
        /// Past generations in order; their positions number the family list in
        /// GetFamilyListByIndex, starting at 1.
        /// </summary>
        public List<MarriageGeneration> Marriages = new List<MarriageGeneration>();
        public Dictionary<int, string> dictNote = new Dictionary<int, string>();

        public HashSet<int> SetEatedFood = new();
    }

    public class LobbyNPCInfo
    {
        public string name;
        public string introduction;
        public string gene;
        public float strength, intelligence, charm, fortune;
    }

    public class MarriageGeneration
    {
        public long SteamId = 0;
        public string MyEggoName;
        public string MyEggoGene;
        public string MarriageName;
        public string MarriageGene;
        public long MarriageTime;
        public Dictionary<PlayerAdultSkin.PlayerAdultSkinPart, int> SkinDict = new();
        public Dictionary<PlayerAdultSkin.PlayerAdultSkinPart, int> MarriageSkinDict = new();
    }

    // 存档中单条存档的信息, 用于读取。
    public class SaveInfo
    {
        // 存档的对应编号
        public int SaveNameId;
        public string SaveVersion;

        // 存档时间
        public string SaveCreatedTime;
    }

    public enum WindowSizeType
    {
        Medium,
        Small,
        Large,
        ExtraLarge,
        ExtraSmall
    }

    public enum UISizeType
    {
        Medium,
        Small,
        Large,
        ExtraLarge,
        ExtraSmall
    }

    /// <summary>
    /// Collects, through CollectItem so each category is handled as usual, every item with the
    /// matching unlockDescription that is not yet unlocked. It then unlocks skin colour genes 1037
    /// and 1038, adding red points only the first time.
    /// </summary>
    public void CheckToGetDLCReward()
    {
        var itemIds = GameData.Instance.FilterGameItems(item => item.unlockDescription == "支持者包");
        foreach (var item in itemIds)
        {
            if (!CurProfile.Unlocked.ContainsKey(item.id))
            {
                CollectItem(item);
            }
        }
        
        if(CurProfile.GeneUnlocked.TryAdd(1037, true)) RedPointSystem.Instance.AddRedPointNumber($"root/collection/gene/skin_color/{1037}");
        if(CurProfile.GeneUnlocked.TryAdd(1038, true)) RedPointSystem.Instance.AddRedPointNumber($"root/collection/gene/skin_color/{1038}");
    }
}
