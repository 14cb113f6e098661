/*
 * Shows the player's stats as animated bars and labels on a panel. _Ready seeds each displayed
 * value and its target from the Player node and subscribes to GlobalSignals. The change handlers
 * only move targets, and for the four attributes they also show a "+N" label. _Process eases the
 * displayed values toward their targets every frame, redraws bars, texts and tints, picks which
 * containers are visible from the saved phase, and shifts the panel by phase. Growth, age, poo and
 * generation are read straight from the player and save each frame without easing, and the
 * predelete notification removes the C# event subscriptions made in _Ready.
 */
using System.Globalization;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;


namespace SELVILOR.UI;
/// <summary>
/// 玩家信息面板
/// 当前已实现：当前生长值，当前饥饿值，当前健康值，当前便便数量，当前欢乐值，各个值的变化效果
/// </summary>
public partial class PlayerInfo : Control
{
    #region 属性
    
    [Export]private Player _player;//玩家本体
    [Export]private Label _nameLabel;//名称标签
    [Export]private TextureProgressBar _growthProgressBar;//成长值进度条
    [Export]private TextureProgressBar _hungerProgressBar;//饥饿值进度条
    [Export]private TextureProgressBar _healthProgressBar;//健康值进度条
    [Export]private TextureProgressBar _shitBar;//便便数量进度条
    [Export]private TextureProgressBar _happyBar;//欢乐值进度条
    [Export]private Label _generationLabel;//代数标签
    [Export]private TextureRect _generationIcon;//代数图标

    //容器
    [Export]private Control growthContainer;
    [Export]private Control ageContainer;
    [Export]private Control healthContainer;
    [Export]private Control pooContainer;
    
    //文本
    [Export]private Label _growthText;
    [Export]private Label _ageText;
    [Export]private Label _hungerText;
    [Export]private Label _healthText;
    [Export]private Label _pooText;
    [Export]private Label _happyText;
    [Export]private Label _strengthText;
    [Export]private Label _intelligenceText;
    [Export]private Label _charmText;
    [Export]private Label _fortuneText;
    //增量文本
    [Export]private Label _strengthIncText;
    [Export]private Label _intelligenceIncText;
    [Export]private Label _charmIncText;
    [Export]private Label _fortuneIncText;
    //属性增加动态文本持续时间
    private double _attributeIncDelayTime;
    
    
    //临时值
        //当前玩家值
        private float _curStomach;
        /// <summary>
        /// Each _cur field is the value currently drawn, and its _target partner is the latest
        /// value reported by a signal; _Process moves the former toward the latter. The _Max fields
        /// are not eased and change only through the max-changed handlers.
        /// </summary>
        private float _targetStomach;
        private int _curStomachMax;
        private float _curHealth;
        private float _targetHealth;
        private int _curHealthMax;
        
        private float _curStrength;
        private float _targetStrength;
        private float _curIntelligence;
        private float _targetIntelligence;
        private float _curCharm;
        private float _targetCharm;
        private float _curFortune;
        private float _targetFortune;
        private float _curHappy;
        private float _targetHappy;

        /// <summary>
        /// Base position captured in _Ready; each frame the phase offset is added to this base
        /// rather than to the current Position, so offsets never accumulate.
        /// </summary>
        private Vector2 originalPos;

    #endregion
    public override void _Ready()
    {
        base._Ready();
        // Must be stored before any _Process run changes Position.
        originalPos = Position;

        // Only the growth and poo bars get a fixed tint here; the hunger, health and happy bars
        // are recoloured every frame by SetTintColor, which would overwrite a tint set here.
        _growthProgressBar.TintProgress = Color.FromHtml("#36e1ffea");
        _shitBar.TintProgress = Color.FromHtml("#c5865a");

        //初始化值
        _targetStomach = _curStomach = _player.StomachPoint;
        _curStomachMax = _player.StomachPointMax;
        _targetHealth = _curHealth = _player.HealthPoint;
        _curHealthMax = _player.HealthPointMax;
        Log.Debug($"[PlayerInfo] Ready health Max {_curHealthMax}");
        _targetStrength = _curStrength = _player.Strength;
        _targetIntelligence = _curIntelligence = _player.Intelligence;
        _targetCharm = _curCharm = _player.Charm;
        _targetFortune = _curFortune = _player.Fortune;
        _targetHappy = _curHappy = _player.Happy;
        
        // 连接信号
        GlobalSignals.Instance.PlayerStomachChanged += OnPlayerStomachChanged;
        GlobalSignals.Instance.PlayerHealthChanged += OnPlayerHealthChanged;
        GlobalSignals.Instance.PlayerStrengthChanged += OnPlayerStrengthChanged;
        GlobalSignals.Instance.PlayerIntelligenceChanged += OnPlayerIntelligenceChanged;
        GlobalSignals.Instance.PlayerCharmChanged += OnPlayerCharmChanged;
        GlobalSignals.Instance.PlayerFortuneChanged += OnPlayerFortuneChanged;
        GlobalSignals.Instance.PlayerHappyChanged += OnPlayerHappyChanged;
        // WorldPause carries a bool; the two max-changed signals carry no arguments, so their
        // handlers re-read the maximum from Player.Instance.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.WorldPause,Callable.From<bool>(OnWorldPause));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerStomachMaxChanged,
            Callable.From(OnPlayerStomachMaxChanged));
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerHealthMaxChanged,
            Callable.From(OnPlayerHealthMaxChanged));

        // Draws the generation icon and label once; _Process later rewrites the label text each
        // frame but not the icon.
        SetGeneration();
    }

    public override void _Notification(int what)
    {
        // Predelete arrives just before the node is freed; removing the delegates here stops
        // GlobalSignals.Instance from holding references to this panel and calling into it
        // afterwards.
        if(what == NotificationPredelete)
        {
            // 取消信号连接
            GlobalSignals.Instance.PlayerStomachChanged -= OnPlayerStomachChanged;
            GlobalSignals.Instance.PlayerHealthChanged -= OnPlayerHealthChanged;
            GlobalSignals.Instance.PlayerStrengthChanged -= OnPlayerStrengthChanged;
            GlobalSignals.Instance.PlayerIntelligenceChanged -= OnPlayerIntelligenceChanged;
            GlobalSignals.Instance.PlayerCharmChanged -= OnPlayerCharmChanged;
            GlobalSignals.Instance.PlayerFortuneChanged -= OnPlayerFortuneChanged;
            GlobalSignals.Instance.PlayerHappyChanged -= OnPlayerHappyChanged;
            GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.PlayerStomachMaxChanged,
                Callable.From(OnPlayerStomachMaxChanged));
        }
    }
    
    /// <summary>
    /// 设置代数
    /// </summary>
    public void SetGeneration()
    {
        // Reads the generation from the active save, not from the player node.
        var generation = SaveSystem.Instance.CurSave.Generation;
        
        ImageUtils.SetGenerationIcon(_generationIcon, generation);
        // InvariantCulture keeps the number free of culture-specific formatting.
        _generationLabel.Text = SaveSystem.Instance.CurSave.Generation.ToString(CultureInfo.InvariantCulture);
    }
    
    // === 信号处理方法 ===
    
    private void OnPlayerHappyChanged(float oldValue, float newValue)
    {
        // Happiness has no "+N" label; a change only shows through the eased bar and text.
        _targetHappy = newValue;
    }
    
    private void OnPlayerStrengthChanged(float oldValue, float newValue)
    {
        _targetStrength = newValue;

        // The 0.01 margin ignores float noise, so only a real rise shows a label, and decreases
        // update the target silently. Example: old 10, new 12.6 gives a difference of 2.6, shown
        // as "+3".
        if (newValue > oldValue + 0.01f)
        {
            _strengthIncText.Text = "+" + Mathf.RoundToInt(newValue - oldValue);
            // The label stays visible until _Process sees every attribute caught up and half a
            // second has passed.
            _strengthIncText.Visible = true;
        }

    }
    
    private void OnPlayerIntelligenceChanged(float oldValue, float newValue)
    {
        _targetIntelligence = newValue;
        if (newValue > oldValue + 0.01f)
        {
            _intelligenceIncText.Text = "+" + Mathf.RoundToInt(newValue - oldValue);
            _intelligenceIncText.Visible = true;
        }
    }
    
    private void OnPlayerCharmChanged(float oldValue, float newValue)
    {
        _targetCharm = newValue;
        if (newValue > oldValue + 0.01f)
        {
            _charmIncText.Text = "+" + Mathf.RoundToInt(newValue - oldValue);
            _charmIncText.Visible = true;
        }
    }
    
    private void OnPlayerFortuneChanged(float oldValue, float newValue)
    {
        _targetFortune = newValue;
        if (newValue > oldValue + 0.01f)
        {
            _fortuneIncText.Text = "+" + Mathf.RoundToInt(newValue - oldValue);
            _fortuneIncText.Visible = true;
        }
    }
    
    private void OnPlayerStomachChanged(int oldStomach, int newStomach)
    {
        // The int from the signal is stored as a float target so the displayed value can ease
        // through fractional steps.
        _targetStomach = newStomach;
    }
    
    private void OnPlayerStomachMaxChanged()
    {
        // Reads Player.Instance rather than the exported _player; the new maximum applies at once,
        // so the bar jumps relative to the eased current value.
        _curStomachMax = Player.Instance.StomachPointMax;
    }
    
    private void OnPlayerHealthMaxChanged()
    {
        _curHealthMax = Player.Instance.HealthPointMax;
    }
    
    private void OnPlayerHealthChanged(int oldHealth, int newHealth)
    {
        _targetHealth = newHealth;
    }



    #region 进度条变化（ _Process

    /// <summary>
    /// 进度条变化
    /// </summary>
    /// <param name="delta"></param>
    public override void _Process(double delta)
    {
        base._Process(delta);
        // 根据游戏阶段决定显示内容
        var currentGameState = (Player.PlayerPhase)SaveSystem.Instance.CurSave.CurrentPhase;
        switch(currentGameState)
        {
            case Player.PlayerPhase.Egg:
                _nameLabel.Text = "蛋";
                growthContainer.Visible = true;
                ageContainer.Visible = false;
                healthContainer.Visible = false;
                pooContainer.Visible = false;
                break;
            case Player.PlayerPhase.Baby:
                _nameLabel.Text = SaveSystem.Instance.CurSave.Name;
                growthContainer.Visible = true;
                ageContainer.Visible = false;
                healthContainer.Visible = true;
                pooContainer.Visible = true;
                break;
            case Player.PlayerPhase.Youth:
                _nameLabel.Text = SaveSystem.Instance.CurSave.Name;
                growthContainer.Visible = true;
                ageContainer.Visible = false;
                healthContainer.Visible = true;
                pooContainer.Visible = true;
                break;
            case Player.PlayerPhase.Adult:
                _nameLabel.Text = SaveSystem.Instance.CurSave.Name;
                growthContainer.Visible = false;
                ageContainer.Visible = true;
                healthContainer.Visible = true;
                pooContainer.Visible = true;
                break;
            case Player.PlayerPhase.Old:
                _nameLabel.Text = SaveSystem.Instance.CurSave.Name;
                growthContainer.Visible = false;
                ageContainer.Visible = true;
                healthContainer.Visible = true;
                pooContainer.Visible = true;
                break;
        }

        // 饥饿值
        _curStomach = Mathf.Lerp(_curStomach, _targetStomach, 0.02f);
        // Scaled to a percentage of the current maximum. Example: 30 of max 120 gives 25.
        _hungerProgressBar.Value = _curStomach / _curStomachMax * 100;
        SetTintColor(_hungerProgressBar);
        // The :0 format rounds the eased float to a whole number for display.
        _hungerText.Text = $"{_curStomach:0}/{_curStomachMax}";

        // 生命值
        _curHealth = Mathf.Lerp(_curHealth, _targetHealth, 0.02f);
        _healthProgressBar.Value = _curHealth / _curHealthMax * 100;
        SetTintColor(_healthProgressBar);
        _healthText.Text = $"{_curHealth:0}/{_curHealthMax}";
                
        // 欢乐值
        _curHappy = Mathf.Lerp(_curHappy, _targetHappy, 0.02f);
        // Happiness is used as the bar value directly, with no division by a maximum, and its text
        // assumes a ceiling of 100.
        _happyBar.Value = _curHappy;
        SetTintColor(_happyBar);
        _happyText.Text = $"{_curHappy:0}/100";

        // 成长值
        _growthProgressBar.Value = _player.GrowthPoint;
        _growthText.Text = $"{_player.GrowthPoint:0}/100";

        // 年龄
        _ageText.Text = string.Format(Tr("EggoAge"), _player.Age);
        
        //便便值
        _shitBar.Value = _player.PooPoint / _player.PooPointMax * 100;
        _pooText.Text = $"{_player.PooPoint:0}/{_player.PooPointMax}";

        // 代数
        _generationLabel.Text = SaveSystem.Instance.CurSave.Generation.ToString();
        
        // 属性值
            // 动态效果处理
            var time = Time.GetUnixTimeFromSystem();
            bool hasIncrease = false;

            // 力量
            _curStrength = Mathf.Lerp(_curStrength, _targetStrength, 0.02f);
            _strengthText.Text = $"{_curStrength:0}";
            // Compares rounded values, so a rise counts as still running only while the displayed
            // whole number is below the target's whole number.
            if (Mathf.RoundToInt(_targetStrength)>Mathf.RoundToInt(_curStrength)) hasIncrease = true;

            // 智力
            _curIntelligence = Mathf.Lerp(_curIntelligence, _targetIntelligence, 0.02f);
            _intelligenceText.Text = $"{_curIntelligence:0}";
            if (Mathf.RoundToInt(_targetIntelligence)>Mathf.RoundToInt(_curIntelligence)) hasIncrease = true;

            // 魅力
            _curCharm = Mathf.Lerp(_curCharm, _targetCharm, 0.02f);
            _charmText.Text = $"{_curCharm:0}";
            if (Mathf.RoundToInt(_targetCharm)>Mathf.RoundToInt(_curCharm)) hasIncrease = true;

            // 幸运
            _curFortune = Mathf.Lerp(_curFortune, _targetFortune, 0.02f);
            _fortuneText.Text = $"{_curFortune:0}";
            if (Mathf.RoundToInt(_targetFortune)>Mathf.RoundToInt(_curFortune)) hasIncrease = true;

            // While any attribute is still rising, the timestamp is refreshed. The "+N" labels
            // therefore hide only 0.5 seconds after the last rise has visually finished, and all
            // four hide together.
            if (hasIncrease)
            {
                _attributeIncDelayTime = time;
            }
            else if (time- _attributeIncDelayTime > 0.5)
            {
                _strengthIncText.Visible = false;
                _intelligenceIncText.Visible = false;
                _charmIncText.Visible = false;
                _fortuneIncText.Visible = false;
            }
            
        
            
            //位置变化
            Vector2 offset = Vector2.Zero;;
            // Egg and Baby push the panel 80 pixels down, since positive y points down in Godot;
            // Youth and Adult use no offset, and Old keeps the zero default.
            switch (_player.CurPhase)
            {
                case Player.PlayerPhase.Egg:
                    offset = new Vector2(0,80);
                    break;
                case Player.PlayerPhase.Baby:
                    offset = new Vector2(0,80);
                    break;
                case Player.PlayerPhase.Youth:
                    offset = new Vector2(0,0);
                    break;
                case Player.PlayerPhase.Adult:
                    offset = new Vector2(0,0);
                    break;
                case Player.PlayerPhase.Old:
                    break;
            }

            Position = originalPos + offset;
    }

    /// <summary>
    /// 进度条颜色变化
    /// </summary>
    /// <param name="bar"></param>
    private void SetTintColor(TextureProgressBar bar)
    {
        // The ratio uses the bar's own MaxValue, so it also works for bars whose range is not 0 to
        // 100.
        var percent = bar.Value / bar.MaxValue;
        
        // Four tint bands by fill ratio: up to 20%, up to 35%, up to 50%, and above. The
        // boundaries are inclusive, so exactly 0.35 takes the second tint.
        if (percent <= 0.20f)
            bar.TintProgress = Color.FromHtml("#f1603d");
        else if (percent <= 0.35f)
            bar.TintProgress = Color.FromHtml("#ea6d1cdd");
        else if (percent <= 0.5)
            bar.TintProgress = Color.FromHtml("#e5d314cb");
        else
            bar.TintProgress = Color.FromHtml("#18f87e");
    }
    #endregion

    private void OnWorldPause(bool isPaused)
    {
        // Only hides the panel; a false argument leaves Visible as it is.
        if (isPaused)
        {
            Visible = false;
        } 
    }
}
