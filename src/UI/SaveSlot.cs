/*
 * A button for one save slot: SetSaveInfo fills its label from the current profile's SaveInfos and
 * SaveSystem.SaveList at the same index, and shows one of four Spine previews matching the saved
 * growth phase. Holding the delete button starts DeleteTimer, and _Process widens a fill across
 * the button as time runs out. Releasing early stops the timer. On timeout the slot is emptied,
 * the save is deleted and SaveDeleted fires. Each frame _Process also shows the glow when this
 * slot holds the profile's most recent save.
 */
using Godot;
using System;
using System.Collections.Generic;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class SaveSlot : Button
{
    /// <summary>
    /// One preview per growth phase; SetSaveInfo hides all four and then shows at most one.
    /// </summary>
    [Export] public SpineSprite eggoAdultSpine;
    [Export] public SpineSprite eggoYouthSpine;
    [Export] public SpineSprite eggoBabySpine;
    [Export] public SpineSprite eggoEggSpine;

    private ColorRect _curSaveGlow;
    private ColorRect _deleteFill;
    private Timer _deleteTimer;
    private Button _deleteButton;
    private RichTextLabel _slotLabel;

    /// <summary>
    /// SlotIdx is this slot's place in the list and is shown 1-based in the label, while SaveIdx is
    /// the save index, or -1 when the slot is empty.
    /// </summary>
    public int SlotIdx;
    public int SaveIdx; // 存档下标
    public string SaveVersion;
    public string SaveName;
    public string SaveTime;
    public double GameTime;
    public Action<SaveSlot> SaveSlotPressed;
    public Action SaveDeleted;

    public override void _Ready()
    {
        _curSaveGlow = GetNode<ColorRect>("CurSaveGlow");
        _deleteTimer = GetNode<Timer>("DeleteTimer");
        _deleteFill = GetNode<ColorRect>("DeleteFill");
        _slotLabel = GetNode<RichTextLabel>("SlotLabel");

        _deleteTimer.Timeout += OnDeleteTimerTimeout;
    }

    public override void _Process(double delta)
    {
        if (!_deleteTimer.IsStopped())
        {
            // Fill grows as time elapses: with WaitTime 2 and TimeLeft 0.5, 1 - 0.25 = 0.75, so
            // the fill covers 75% of the button width.
            float fillSize = (float)(Size.X * (1-(_deleteTimer.TimeLeft / _deleteTimer.WaitTime)));
            _deleteFill.Size = new Vector2(fillSize, Size.Y);
        }
        else
        {
            _deleteFill.Size = Vector2.Zero;
        }

        // An empty slot has SaveIdx -1, so it also glows whenever RecentSaveIdx is -1.
        _curSaveGlow.Visible = SaveSystem.Instance.CurProfile.RecentSaveIdx == SaveIdx;
    }

    private void OnSlotPressed()
    {
        SaveSlotPressed?.Invoke(this); // 通知管理器
    }

    // 设置存档描述
    public void SetSaveInfo(int saveIdx)
    {
        // All previews are hidden first, so a refreshed slot never keeps the model from an earlier
        // phase.
        eggoAdultSpine.Visible = false;
        eggoYouthSpine.Visible = false;
        eggoBabySpine.Visible = false;
        eggoEggSpine.Visible = false;

        if (saveIdx == -1)
        {
            SaveIdx = -1;
            _slotLabel.Text = "空存档";
        }
        else
        {
            SaveIdx = saveIdx;
            // SaveInfos and SaveList are read with the same index, so both must list saves in the
            // same order.
            var saveInfo = SaveSystem.Instance.CurProfile.SaveInfos[saveIdx];
            var saveJsonFile = SaveSystem.Instance.SaveList[saveIdx];
            SaveVersion = SaveSystem.Instance.CurProfile.SaveInfos[saveIdx].SaveVersion;
            SaveName = saveJsonFile.Name;
            SaveTime = saveInfo.SaveCreatedTime;
            GameTime = saveJsonFile.GrowthPoint;
            _slotLabel.Text = "存档" + (SlotIdx+1) + "：" + SaveName + "\n" + "年龄：" + GameTime + "\n存档创建时间：" + SaveTime;

            // A phase matching none of the four branches leaves every preview hidden.
            if (saveJsonFile.CurrentPhase == (int)Player.PlayerPhase.Adult) // 成年阶段
            {
                eggoAdultSpine.Visible = true;
                var adultSkin = new PlayerAdultSkin();
                // Part ids go on before the gene, and ApplyToSpine comes last so the preview gets
                // the finished skin.
                ApplySkinDict(adultSkin, saveJsonFile.SkinDict);
                adultSkin.SetGene(saveJsonFile.Gene);
                adultSkin.ApplyToSpine(eggoAdultSpine);
            }
            else if (saveJsonFile.CurrentPhase == (int)Player.PlayerPhase.Youth) // 青年阶段
            {
                eggoYouthSpine.Visible = true;
                var youthSkin = new PlayerYouthSkin();
                youthSkin.SetGene(saveJsonFile.Gene);
                youthSkin.ApplyToSpine(eggoYouthSpine);
            }
            else if (saveJsonFile.CurrentPhase == (int)Player.PlayerPhase.Baby) // 婴儿阶段
            {
                eggoBabySpine.Visible = true;
                var babySkinName = GeneUtils.GeneToBabySkinName(saveJsonFile.Gene);
                eggoBabySpine.GetSkeleton().SetSkinByName(babySkinName);
            }
            else if (saveJsonFile.CurrentPhase == (int)Player.PlayerPhase.Egg) // 蛋状态
            {
                eggoEggSpine.Visible = true;
                eggoEggSpine.GetSkeleton().SetSkinByName("hong");
                eggoEggSpine.GetSkeleton().SetToSetupPose();
            }
        }
    }

    private void OnDeleteButtonDown()
    {
        _deleteTimer.Start();
    }

    private void OnDeleteButtonUp()
    {
        if (!_deleteTimer.IsStopped())
        {
            _deleteTimer.Stop();
            GD.Print("Delete abort");
        }
    }

    private void OnDeleteTimerTimeout()
    {
        // SetSaveInfo(-1) overwrites SaveIdx, so the index is saved before it is passed to
        // DeleteSave.
        int tmp = SaveIdx;
        SetSaveInfo(-1);
        SaveSystem.Instance.DeleteSave(tmp);
        SaveDeleted?.Invoke();
        GD.Print("DeleteFinished");
    }

    private void ApplySkinDict(PlayerAdultSkin skin, Dictionary<PlayerAdultSkin.PlayerAdultSkinPart, int> skinDict)
    {
        // A save with an empty skin dictionary gets a fixed default part id for each of five parts
        // instead.
        if (skinDict.Count > 0)
        {
            foreach (var kv in skinDict)
            {
                skin.SetAdultPartId(kv.Key, kv.Value);
            }
        }
        else
        {
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, 501);
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, 502);
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor, 1001);
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Face, 2001);
            skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mask, 3001);
        }
    }
}
