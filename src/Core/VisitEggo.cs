/*
 * Drives one eggo character in a 2D scene. Each frame it follows the mouse while dragged, and
 * otherwise walks to random points around a pacing center after rest intervals. It also adds money
 * up to a cap and ends a timed clap. ChangeState is where the Spine animation is swapped;
 * dragging, pacing and Clap all go through it, and oldState remembers what to return to after a
 * clap. A drag starts when EnterDrag is called and ends on a left button release seen in _Input.
 * Starting a drag pays out stored money as coin nodes added to the parent, one per frame.
 */
using System;
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public partial class VisitEggo : Node2D
{
    /// <summary>
    /// Raised with this eggo when an area named AreaDetector starts overlapping it; the exit signal
    /// below mirrors it on leaving.
    /// </summary>
    [Signal]
    public delegate void MouseHoverEnterEventHandler(VisitEggo eggo);

    [Signal]
    public delegate void MouseHoverExitEventHandler(VisitEggo eggo);

    /// <summary>
    /// Clap is temporary: ProcessClap switches back to the state held before it once about two
    /// seconds have passed.
    /// </summary>
    public enum EggoState
    {
        Idle,
        Walking,
        Dragging,
        Clap,
    }

    [Export]
    public SpineSprite spine;

    [Export]
    public Node2D emojiBubble;

    [Export]
    public Sprite2D emojiSprite;

    [Export]
    public PackedScene DropCoinPrefab;

    [Export]
    public Node2D coinDropPivot;

    [Export]
    public Node2D headPivot;

    /// <summary>
    /// Running emoji bubble animation, kept so a new emoji can stop the previous one before it
    /// finishes.
    /// </summary>
    private Tween emojiTween;

    public long playerSteamId;

    public PlayerAdultSkin skin;

    public float walkingSpeed = 10f; // 行走速度（像素/秒）
    public float pacingMaxRange = 100f; // 踱步最大范围
    /// <summary>
    /// Pacing times are Unix seconds from the system clock; the rest interval is drawn once in
    /// _Ready, between 10 and 30 seconds.
    /// </summary>
    private bool isRandomPacing = false;
    private Vector2 pacingCenter;
    private Vector2 pacingTarget;
    private double lastPacingTime = 0;
    private double pacingRestInterval = 5f;

    private EggoState state = EggoState.Idle;

    /// <summary>
    /// Set by EnterDrag and cleared on left button release; while true, no pacing target is picked
    /// and Clap is ignored.
    /// </summary>
    private bool isDragging = false;
    private bool isHovering = false;
    private Vector2 dragStartMousePos;
    private Vector2 dragStartEggoPos;

    public float savedMoney = 0;        // 累计的金钱值
    public float saveMoneyMax = 0;      // 金钱储存上限
    public float saveMoneySpeed = 0;    // 每秒增加的金钱值

    public float strength { get; private set; }
    public float intelligence { get; private set; }
    public float charm { get; private set; }
    public float fortune { get; private set; }

    /// <summary>
    /// Optional; when set, each spawned coin gets the returned point as its fly end position.
    /// </summary>
    public Func<Vector2> moneyFlyPositionQuery;

    public override void _Ready()
    {
        base._Ready();

        ChangeState(EggoState.Idle);

        lastPacingTime = Time.GetUnixTimeFromSystem();
        pacingRestInterval = MathUtils.RandomRange(10f, 30f);
        pacingCenter = Position;
    }

    /// <summary>
    /// Loads the texture by name from the lobby emoji folder and pops the bubble: it grows from 0
    /// to 1 in 0.2 s, holds 2 s, shrinks in 0.2 s, then hides, about 2.4 s in all.
    /// </summary>
    public void SayEmoji(string emojiName)
    {
        emojiSprite.Texture = GD.Load<Texture2D>("res://textures/ui/lobby/emoji/" + emojiName + ".png");
        emojiBubble.Visible = true;

        // Killing the running tween lets a new emoji restart the sequence, so the old tween's hide
        // callback never fires.
        if (emojiTween != null)
        {
            emojiTween.Kill();
            emojiTween = null;
        }

        emojiTween = emojiBubble.CreateTween();

        emojiTween.TweenProperty(emojiBubble, "scale", Vector2.One, 0.2)
        .From(Vector2.Zero);

        emojiTween.TweenInterval(2.0);

        // 缩小回 0
        emojiTween.TweenProperty(emojiBubble, "scale", Vector2.Zero, 0.2)
            .From(Vector2.One);

        // 隐藏节点
        emojiTween.TweenCallback(Callable.From(() =>
        {
            emojiBubble.Visible = false;
        }));

        //发出说话声音
        SoundSystem.Instance.PlaySound("player/Act_Eggo_Emoji.wav");
    }

    /// <summary>
    /// Builds the skin from the string, clears the machine arm and backpack parts, then applies the
    /// result to the Spine node.
    /// </summary>
    public void SetSkin(string eggoSkin)
    {
        skin = new PlayerAdultSkin(eggoSkin);
        skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
        skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
        skin.ApplyToSpine(spine);
    }

    /// <summary>
    /// The money rate comes from intelligence and the cap from strength; until this runs both are
    /// 0, so ProcessSaveMoney holds savedMoney at 0.
    /// </summary>
    public void SetProperty(float strength, float intelligence, float charm, float fortune)
    {
        this.strength = strength;
        this.intelligence = intelligence;
        this.charm = charm;
        this.fortune = fortune;

        this.saveMoneySpeed = GameMathUtils.CalculateSaveMoneySpeed(intelligence);
        this.saveMoneyMax = GameMathUtils.CalculateSaveMoneyMax(strength);
    }

    public void OnAreaEnter(Area2D area)
    {
        if (area.Name == "AreaDetector")
        {
            isHovering = true;
            EmitSignalMouseHoverEnter(this);
        }
    }

    public void OnAreaExit(Area2D area)
    {
        if (area.Name == "AreaDetector")
        {
            isHovering = false;
            EmitSignalMouseHoverExit(this);
        }
    }

    /// <summary>
    /// oldState is overwritten on every call, so it holds the state that was active just before the
    /// latest change.
    /// </summary>
    public void ChangeState(EggoState newState)
    {
        oldState = state;
        state = newState;

        switch (newState)
        {
            case EggoState.Idle:
                spine.SetAnimation("idel", true);
                break;
            case EggoState.Walking:
                // ProcessPacing calls this every frame while walking, so the check avoids setting
                // the walk loop again when Spine already reports it on track 0.
                if (!spine.IsState("zou", 0))
                {
                    spine.SetAnimation("zou", true);
                }
                break;
            case EggoState.Dragging:
                spine.SetAnimation("yaohuang", true);
                break;
            case EggoState.Clap:
                // This start time feeds the two second timeout in ProcessClap.
                clapStartTime = Time.GetUnixTimeFromSystem();
                if (!spine.IsState("guzhang", 0))
                {
                    spine.SetAnimation("guzhang", true);
                }
                break;
        }
    }

    public override void _Input(InputEvent @event)
    {
        base._Input(@event);

        if (@event is InputEventMouseButton mouseButton)
        {
            // Only a left button release ends a drag; the press that starts one is handled by
            // whoever calls EnterDrag.
            if (mouseButton.ButtonIndex == MouseButton.Left && !mouseButton.Pressed)
            {
                if (isDragging)
                {
                    isDragging = false;
                    GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);
                    ChangeState(EggoState.Idle);
                }
            }
        }
    }

    /// <summary>
    /// Records the mouse and eggo global positions so ProcessDragging can keep the grab offset. It
    /// then pays out stored money, squashes the Spine scale to 0.9 and back, and stops any pacing
    /// walk.
    /// </summary>
    public void EnterDrag()
    {
        isDragging = true;
        dragStartMousePos = GetGlobalMousePosition();
        dragStartEggoPos = GlobalPosition;

        CollectSaveMoney();

        Tween tween = CreateTween();
        tween.TweenProperty(spine, "scale", new Vector2(0.9f, 0.9f), 0.05f)
            .SetEase(Tween.EaseType.Out);
        tween.Chain()
            .TweenProperty(spine, "scale", Vector2.One, 0.05f)
            .SetEase(Tween.EaseType.Out);

        isRandomPacing = false;
        ChangeState(EggoState.Dragging);
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Drag);
    }

    public override void _Process(double delta)
    {
        base._Process(delta);


        // 处理拖拽
        ProcessDragging();

        // 处理踱步意图
        ProcessPacingIntention();

        // 处理踱步
        ProcessPacing(delta);

        // 处理金钱储存
        ProcessSaveMoney(delta);

        // 处理鼓掌
        ProcessClap(delta);
    }

    // 处理鼓掌
    private void ProcessClap(double delta)
    {
        if (state != EggoState.Clap)
        {
            return;
        }

        // Compares wall-clock seconds; after more than 2 s it restores the state recorded before
        // the clap began.
        if ((Time.GetUnixTimeFromSystem() - clapStartTime) > 2)
        {
            ChangeState(oldState);
        }
    }

    // 处理拖拽
    private void ProcessDragging()
    {
        if (!isDragging)
        {
            return;
        }

        Vector2 mousePos = GetGlobalMousePosition();
        Vector2 deltaMouse = mousePos - dragStartMousePos;
        // Eggo position is the start position plus mouse travel, e.g. eggo at (100,50) and mouse
        // moved by (30,-10) gives (130,40), so the grab offset is kept.
        GlobalPosition = dragStartEggoPos + deltaMouse;
        // Moving the pacing center along means later wander targets are drawn around the spot
        // where the eggo was dropped.
        pacingCenter = Position;
    }

    // 处理踱步意图
    private void ProcessPacingIntention()
    {
        double now = Time.GetUnixTimeFromSystem();
        // Runs every frame but acts only once pacingRestInterval seconds have passed since the
        // last pick or arrival, and never while dragging.
        if (isDragging || (now - lastPacingTime) < pacingRestInterval)
        {
            return;
        }
        isRandomPacing = true;
        lastPacingTime = now;
        pacingTarget = MathUtils.RandomPointInCircle(pacingCenter, pacingMaxRange);
    }

    // 处理踱步
    private void ProcessPacing(double delta)
    {
        if (!isRandomPacing)
        {
            return;
        }

        // Clap pauses walking without clearing isRandomPacing, so the walk resumes toward the same
        // target afterwards.
        if (state == EggoState.Clap)
        {
            return;
        }

        float fDelta = (float)delta;
        
        // 计算移动方向
        Vector2 direction = (pacingTarget - Position).Normalized();
        // At 10 px/s and a 1/60 s frame, each step moves about 0.17 px along the unit direction.
        Vector2 movement = fDelta * walkingSpeed * direction;
        Vector2 newPosition = Position + movement;

        // 检查移动角度——通过镜像角色来实现
        if (direction.X > 0)
        {
            // Moving right flips the Spine node on X; moving left or straight up or down restores
            // scale 1.
            spine.Scale = new Vector2(-1f, 1f);
        }
        else
        {
            spine.Scale = new Vector2(1f, 1f);
        }

        // IsReachTarget decides whether this step arrives at the target; if so, the eggo snaps
        // onto it, stops pacing and restarts the rest timer.
        if (MathUtils.IsReachTarget(Position, newPosition, pacingTarget))
        {
            Position = pacingTarget;
            isRandomPacing = false;
            lastPacingTime = Time.GetUnixTimeFromSystem();
            ChangeState(EggoState.Idle);
        }
        else
        {
            Position = newPosition;
            ChangeState(EggoState.Walking);
        }
    }

    // 处理金钱储存
    private void ProcessSaveMoney(double delta)
    {
        // 累积金钱
        float fDelta = (float)delta;
        // Adds rate times frame time, e.g. a rate of 2 at delta 0.5 adds 1, then the total is
        // clamped to the range 0 to saveMoneyMax.
        savedMoney += saveMoneySpeed * fDelta;

        // 超出上限
        savedMoney = Math.Clamp(savedMoney, 0, saveMoneyMax);
    }

    public async void CollectSaveMoney()
    {
        // Only whole units are paid out and the fraction stays stored, e.g. 237.6 pays 237 and
        // leaves 0.6.
        int totalMoney = (int)savedMoney;
        int money = (int)savedMoney;
        Log.Debug($"[Player] CollectSaveMoney savedMoney: {savedMoney} money: {money}");
        // With less than one whole unit, it returns before any sound or coins.
        if (savedMoney < 1)
        {
            return;
        }
        SoundSystem.Instance.PlaySound("player/Act_Eggo_CollectSaveMoney.wav", 9);
        savedMoney -= totalMoney;

        int count = 0;
        // Up to ten 1-value coins are spawned first, then the rest is split into 100s, 10s and 1s.
        // For 237: ten 1s leave 227, two 100s leave 27, two 10s leave 7, and seven 1s follow, 21
        // coins in all.
        while (money > 0 && count < 10)
        {
            GenerateDropCoin(1);
            // Awaiting ProcessFrame spreads the coins across frames; because the method is async
            // void, EnterDrag carries on without waiting for them.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            count++;
            money -= 1;
        }

        while (money >= 100)
        {
            GenerateDropCoin(100);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            money -= 100;
        }

        while (money >= 10)
        {
            GenerateDropCoin(10);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            money -= 10;
        }

        while (money >= 1)
        {
            GenerateDropCoin(1);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            money -= 1;
        }

        if (savedMoney < 0)
        {
            savedMoney = 0;
        }
    }

    private EggoState oldState = EggoState.Idle;
    private double clapStartTime;

    /// <summary>
    /// Ignored while already clapping or while dragging.
    /// </summary>
    public void Clap()
    {
        if (state == EggoState.Clap)
        {
            return;
        }
        if (isDragging)
        {
            return;
        }
        ChangeState(EggoState.Clap);
    }

    /// 在掉落点生成金币
    private void GenerateDropCoin(int money)
    {
        // Coin item data is looked up by the shared coin id, and each coin carries the value
        // passed in.
        GameData.Instance.TryGetGameItem(GameItem.CoinId, out GameItem gameItem);

        // 获取预制件
        DropCoin dropCoin = DropCoinPrefab.Instantiate<DropCoin>();
        dropCoin.GlobalPosition = coinDropPivot.GlobalPosition;

        // 初始化物品数据
        dropCoin.SetData(gameItem, money);

        // 设置地面高度
        dropCoin.SetGroundY(GlobalPosition.Y + 10);

        if(moneyFlyPositionQuery != null)
        {
            Vector2 flyEndPosition = moneyFlyPositionQuery.Invoke();
            dropCoin.SetFlyEndPointOverride(flyEndPosition);
        }


        // 添加到场景
        GetParent().AddChild(dropCoin);
    }
}
