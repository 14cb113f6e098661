/*
 * Lists the player's save slots a page at a time and shows the details of the selected save, with
 * actions to load, rename or delete it, or to unlock more slots at a cost. _Ready builds nine
 * cells from one template, sizes the page turner from SaveSystem's slot limit, and subscribes to
 * save reloads and slot unlocks. Edits are made through SaveSystem, and UpdateView then redraws
 * both the cell grid for the current page and the info panel for curSelectedSaveIndex. Turning the
 * page redraws only the cells and keeps the selection.
 */
using System.Collections.Generic;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

public partial class SaveWindow : WindowBase
{
    /// <summary>
    /// Template cell from the scene; it becomes the first entry of listSaveCells and is cloned for
    /// the rest of the page.
    /// </summary>
    [Export]
    private SaveCell saveCellObj;
    [Export]
    private Control cellParent;
    [Export]
    private PageTurner pageTurner;

    [Export]
    private Label txtAge;

    [Export]
    private Label txtGenNum;

    [Export]
    private Label txtName;

    [Export]
    private Label txtGen;

    [Export]
    private Label txtCoinRate;

    [Export]
    private Label txtCoinStorage;

    [Export]
    private Label txtLiliang;

    [Export]
    private Label txtZhili;

    [Export]
    private Label txtMeili;

    [Export]
    private Label txtXingyun;

    [Export]
    private Control confirmView;

    [Export]
    private Control changeNameView;

    [Export]
    private LineEdit _nameEdit;

    [Export]
    public SpineSprite eggoAdultSpine;

    [Export]
    public SpineSprite eggoYouthSpine;

    [Export]
    public SpineSprite eggoBabySpine;

    [Export]
    public SpineSprite eggoEggSpine;

    /// <summary>
    /// Cells per page; _Ready creates exactly this many cells, so UpdatePageView can use
    /// listSaveCells.Count as the page size.
    /// </summary>
    private int pageSaveNum = 9;
    /// <summary>
    /// Absolute save index across all pages, not a position on the current page.
    /// </summary>
    private int curSelectedSaveIndex;

    private List<SaveCell> listSaveCells = new List<SaveCell>();

    public override void _Ready()
    {
        base._Ready();
        Reload(null, null);
        Log.Debug("[SaveWindow] Add save reload");
        SaveSystem.Instance.Reload += Reload;
        GlobalSignals.Instance.Connect(
            GlobalSignals.SignalName.OnSaveLimitUnlocked,
            Callable.From(OnSaveLimitUnlocked)
        );

        // The template plus eight duplicates give nine cells. Each duplicate gets its own click
        // registration.
        saveCellObj.RegisterSaveCellClickEvent(OnCellClick);
        listSaveCells.Add(saveCellObj);
        for (int i = 1; i < pageSaveNum; i++)
        {
            var cell = saveCellObj.Duplicate() as SaveCell;
            cellParent.AddChild(cell);

            cell.RegisterSaveCellClickEvent(OnCellClick);

            listSaveCells.Add(cell);
        }

        _nameEdit.TextChanged += OnNameChange;
        // For example, a MaxSaveNum of 12 gives 12 / 9 + 1 = 2 pages.
        int pageCount = SaveSystem.Instance.MaxSaveNum / pageSaveNum + 1;
        // The turner shows at most four page buttons, while SetMaxPageNum still allows paging
        // through every page.
        int pageToShow = pageCount > 4 ? 4 : pageCount;
        pageTurner.Init(pageToShow);
        pageTurner.SetMaxPageNum(pageCount);
        pageTurner.RegisterPageChangeEvent(OnPageTurnerChange);
        UpdateView();
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.OpenSaveWindow);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        Log.Debug("[SaveWindow] exit tree remove save reload");
        // SaveSystem is a singleton that outlives this window, so the handler is removed to stop
        // reload events from calling into a freed node.
        SaveSystem.Instance.Reload -= Reload;
    }

    private void UpdateView()
    {
        var pageIndex = pageTurner.GetCurPageIndex();
        UpdatePageView(pageIndex);
        UpdateInfoView();
    }

    private void UpdatePageView(int pageIndex)
    {
        int listCount = listSaveCells.Count;
        // Page 1 with nine cells covers indices 9 to 17. If MaxSaveNum is 12, the cells for 12 to
        // 17 are hidden.
        int index = listCount * pageIndex;
        var maxValue = SaveSystem.Instance.MaxSaveNum;
        for (var i = 0; i < listSaveCells.Count; i++)
        {
            var cell = listSaveCells[i];
            if (index < maxValue)
            {
                cell.Visible = true;
                var isSelected = index == curSelectedSaveIndex;
                cell.UpdateCellView(index, isSelected);
            }
            else
            {
                cell.Visible = false;
            }

            index++;
        }
    }

    private void UpdateInfoView()
    {
        // Clamps the selection to the last existing save, for example after the last save in the
        // list was deleted.
        if (curSelectedSaveIndex >= SaveSystem.Instance.SaveList.Count)
            curSelectedSaveIndex = SaveSystem.Instance.SaveList.Count - 1;
        var saveInfo = SaveSystem.Instance.SaveList[curSelectedSaveIndex];
        txtAge.Text = saveInfo.Age.ToString();
        txtGenNum.Text = saveInfo.Generation.ToString();
        txtName.Text = saveInfo.Name;
        txtGen.Text = saveInfo.Gene;
        // Coin rate per second is 0.1 plus Intelligence/60, shown per minute. Intelligence 6 gives
        // (0.1 + 0.1) * 60 = 12.
        var coinRate = 0.1f;
        coinRate += saveInfo.Intelligence * 1f / 60;
        txtCoinRate.Text = $"{coinRate * 60:N0}";
        // Storage cap is 70 plus 50 per point of Strength, so Strength 2 gives 170.
        var maxCoinCount = 70f;
        maxCoinCount += saveInfo.Strength * 50;
        txtCoinStorage.Text =
            saveInfo.SaveMoneyFloat.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) +
            "/" + maxCoinCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        txtLiliang.Text = ((int)saveInfo.Strength).ToString();
        txtZhili.Text = ((int)saveInfo.Intelligence).ToString();
        txtMeili.Text = ((int)saveInfo.Charm).ToString();
        txtXingyun.Text = ((int)saveInfo.Fortune).ToString();

        // 更新Eggo外观
        // 0蛋，1幼年，2成年
        eggoAdultSpine.Visible = false;
        eggoYouthSpine.Visible = false;
        eggoBabySpine.Visible = false;
        eggoEggSpine.Visible = false;
        // All four sprites were hidden above, so at most the one matching the phase is shown. Only
        // the adult skin also applies the saved skin dictionary.
        if (saveInfo.CurrentPhase == (int)Player.PlayerPhase.Adult)
        // 成年
        {
            eggoAdultSpine.Visible = true;
            // 创建成年形态皮肤
            var skinResult = new PlayerAdultSkin();
            SaveSystem.Instance.ApplySkinDict(skinResult, saveInfo.SkinDict);
            skinResult.SetGene(saveInfo.Gene);
            skinResult.ApplyToSpine(eggoAdultSpine);
        }
        else if (saveInfo.CurrentPhase == (int)Player.PlayerPhase.Youth)
        // 亲子
        {
            eggoYouthSpine.Visible = true;
            var skinResult = new PlayerYouthSkin();
            skinResult.SetGene(saveInfo.Gene);
            skinResult.ApplyToSpine(eggoYouthSpine);
        }
        else if (saveInfo.CurrentPhase == (int)Player.PlayerPhase.Baby)
        // 幼年
        {
            eggoBabySpine.Visible = true;
            var skinResult = new PlayerBabySkin();
            skinResult.SetGene(saveInfo.Gene);
            skinResult.ApplyToSpine(eggoBabySpine);
        }
        else if (saveInfo.CurrentPhase == (int)Player.PlayerPhase.Egg)
        // 蛋
        {
            eggoEggSpine.Visible = true;
            eggoEggSpine.GetSkeleton().SetSkinByName("hong");
            eggoEggSpine.GetSkeleton().SetToSetupPose();
        }
    }

    void OnSaveDeleted()
    {
        Reload(null, null);
    }

    /// <summary>
    /// The profile and save arguments are ignored because the whole view is rebuilt from
    /// SaveSystem's current state.
    /// </summary>
    private void Reload(SaveSystem.ProfileJsonFile __, SaveSystem.SaveJsonFile ___)
    {
        UpdateView();
    }

    private void OnCloseClicked()
    {
        CloseSelf();
    }

    private void OnPageTurnerChange(int pageIndex)
    {
        GD.Print($"OnPageTurnerChange {pageIndex}");
        UpdatePageView(pageIndex);
    }

    void OnBtnDeleteClick()
    {
        GD.Print("OnBtnDeleteClick");
        confirmView.Visible = true;
    }

    void OnBtnChangeClick()
    {
        GD.Print("OnBtnChangeClick");
        changeNameView.Visible = true;
        var saveInfo = SaveSystem.Instance.SaveList[curSelectedSaveIndex];
        _nameEdit.Text = saveInfo.Name;
    }

    void OnBtnLoadSaveClick()
    {
        GD.Print("OnBtnLoadSaveClick");
        // Loading is blocked with a tip until the guide quest for this window is done. Picking the
        // save that is already active does nothing and leaves the window open.
        if (!GuideSystem.Instance.CheckSaveWindowQuestIsFinished())
        {
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowTextTips,
                Tr("PriorityFinishGuideTips"));
        }
        else if (curSelectedSaveIndex != SaveSystem.Instance.CurProfile.RecentSaveIdx)
        {
            SaveSystem.Instance.SwitchSave(curSelectedSaveIndex);
            OnCloseClicked();
        }
    }

    void OnCellClick(int saveIndex, bool isUnlock)
    {
        if (isUnlock)
        {
            // An unlocked slot with no save yet is not selectable, so clicking it does nothing.
            var showNewSaveCell = saveIndex < SaveSystem.Instance.SaveList.Count;
            if (showNewSaveCell)
            {
                curSelectedSaveIndex = saveIndex;
                UpdateView();
            }
        }
        else
        {
            // No redraw happens here. The view refreshes through OnSaveLimitUnlocked when that
            // signal is emitted.
            var cost = SaveSystem.Instance.GetUnlockSaveCost();
            SaveSystem.Instance.UnlockSaveLimit(cost);
        }
    }

    void OnBtnConfirmCancelClick()
    {
        confirmView.Visible = false;
    }

    void OnBtnConfirmOKClick()
    {
        // UpdateView then clamps curSelectedSaveIndex if the deleted save was the last one.
        SaveSystem.Instance.DeleteSave(curSelectedSaveIndex);
        confirmView.Visible = false;
        UpdateView();
    }

    void OnSaveLimitUnlocked()
    {
        UpdateView();
    }

    void OnBtnChangeNameOKClick()
    {
        var saveInfo = SaveSystem.Instance.SaveList[curSelectedSaveIndex];
        // The name passes through the sensitive-word filter before it is stored, and only this
        // save's slot is written.
        saveInfo.Name = SensitiveWordSystem.Instance.FilterWord(_nameEdit.Text);
        SaveSystem.Instance.WriteSave(curSelectedSaveIndex);
        changeNameView.Visible = false;
        UpdateView();
    }

    void OnBtnChangeNameCancelClick()
    {
        changeNameView.Visible = false;
    }

    void OnNameChange(string name)
    {
        // Keeps the name to at most 14 as measured by GetSubStringByLength. The caret is moved to
        // the end so that typing continues after the truncated text.
        var nameLeft = name.GetSubStringByLength(14);
        _nameEdit.Text = nameLeft;
        _nameEdit.CaretColumn = nameLeft.Length;
    }
}
