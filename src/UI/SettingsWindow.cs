/*
 * Builds the settings window. In _Ready its controls are filled from the current save profile, and
 * when the user changes them they write back to that profile. Each selector has a formatter for
 * its display text and a change handler, and initial values are set without signals so that
 * loading does not run the handlers. Volume sliders and their mute toggles share a remembered
 * level for each bus, and every change is sent to SoundSystem immediately. Language and
 * always-on-top changes call SaveCurSave at once, while the other handlers leave that call to the
 * close button. Window-size choices go to subscribers of WindowSizeChanged, which do the resizing.
 */
using Godot;
using System;
using System.Diagnostics;
using System.Reflection.Metadata.Ecma335;
using SELVILOR.Core;
using SELVILOR.Misc;
using SELVILOR.UI;
using static SELVILOR.UI.HUD;
using static SELVILOR.Core.SaveSystem;

namespace SELVILOR.UI
{
    public partial class SettingsWindow : WindowBase
    {
        [Export] public HorizontalSelect LanguageSelect;
        [Export] public HorizontalSelect WindowSizeSelect;
        [Export] public HorizontalSelect UISizeSelect;
        [Export] public HorizontalSelect MasterVolumeSelect;
        [Export] public HorizontalSelect MusicVolumeSelect;
        [Export] public HorizontalSelect SFXVolumeSelect;
        [Export] public HorizontalSelect EnvVolumeSelect;
        [Export] public Toggle MasterVolumeToggle;
        [Export] public Toggle MusicVolumeToggle;
        [Export] public Toggle SFXVolumeToggle;
        [Export] public Toggle EnvVolumeToggle;
        [Export] public Toggle AlwaysOnTopToggle;
        [Export] public HorizontalSelect BossKeyTypeSelect;
        [Export] public Label BossButtonLabel;
        [Export] public Label VersionLabel;
        [Export] public Polygon2D ClickArea;

        /// <summary>
        /// Invoked with the chosen size by every window-size path in this class; this window never
        /// resizes itself.
        /// </summary>
        public Action<SaveSystem.WindowSizeType> WindowSizeChanged;

        private ItemTips _itemTips;
        private WindowDragger _background;

        /// <summary>
        /// True from a press of the boss-key button until the next accepted key press; while it is
        /// false, _Input ignores all key events.
        /// </summary>
        private bool hideChanging = false;
        /// <summary>
        /// Text form of the boss key, shown on BossButtonLabel and stored in the profile.
        /// </summary>
        private string bossKey = "";

        /// <summary>
        /// Levels restored when a mute toggle is switched back on. They are loaded from the profile
        /// in _Ready and overwritten from the slider only when the toggle is switched off, so
        /// dragging a slider does not change them.
        /// </summary>
        int oldMasterVolume = 100;
        int oldMusicVolume  = 100;
        int oldSFXVolume    = 100;
        int oldEnvVolume    = 100;

        const double MinVolumeValue = 0.000244140625;

        [Export] Control dlcLock;
        [Export] Control dlcUnLock;

        // 映射到项目支持的 11 种语言
        private int LocaleToValue()
        {
            // Matching is by prefix, so regional variants collapse to one entry: "en_GB" gives 2
            // and "pt_PT" gives 10. Chinese is split by exact tag only, so "zh_HK" passes the zh
            // test but matches neither inner test and falls through to the English default.
            string raw = SaveSystem.Instance.CurProfile.locale;

            if (raw.StartsWith("zh"))
            {
                if (raw == "zh" || raw == "zh_CN")
                    return 0; // 简体中文

                if (raw == "zh_TW")
                    return 1; // 繁体中文
            }
            else if (raw.StartsWith("en"))
                return 2; // English
            else if (raw.StartsWith("ja"))
                return 3; // 日本語
            else if (raw.StartsWith("ko"))
                return 4; // 한국어
            else if (raw.StartsWith("fr"))
                return 5; // Français
            else if (raw.StartsWith("it"))
                return 6; // Italiano
            else if (raw.StartsWith("de"))
                return 7; // Deutsch
            else if (raw.StartsWith("es"))
                return 8; // Español
            else if (raw.StartsWith("ru"))
                return 9; // Русский
            else if (raw.StartsWith("pt"))
                return 10; // Português

            // Reached for unknown prefixes and for Chinese tags other than zh, zh_CN and zh_TW.
            return 2; // 默认 en_US
        }

        /// <summary>
        /// Inverse of LocaleToValue, used when the user picks a language. The round trip can
        /// rewrite the stored tag: "ja_JP" reads as 3 and is written back as "ja". These indices
        /// must stay aligned with LocaleToValue and LanguageValueFormatter.
        /// </summary>
        private string ValueToLocale(int value) =>
                value switch
                {
                    0 => "zh_CN",
                    1 => "zh_TW",
                    2 => "en_US",
                    3 => "ja",
                    4 => "ko",
                    5 => "fr_FR",
                    6 => "it_IT",
                    7 => "de_DE",
                    8 => "es_ES",
                    9 => "ru_RU",
                    10 => "pt_BR",
                    _ => "en_US"
                };

        /// <summary>
        /// Sets up the window frame, then loads each setting from the profile in turn. It also
        /// applies saved volumes to the buses, resolves the tip and background nodes, plays the
        /// open sound and shows the DLC lock state.
        /// </summary>
        public override void _Ready()
        {
            base._Ready();

            // The debug section is hidden every time the window opens.
            GetNode<Control>("Root/Control/ScrollContainer/VBoxContainer/Debug").Visible = false;

            // Godot 的 ProjectSettings.GetSetting 返回一个 Variant 类型
            VersionLabel.Text = ProjectSettings.GetSetting("application/config/version").ToString();

            // Frameless window with a transparent background, so only the drawn UI is visible.
            this.Transparent = true;
            SetTransparentBackground(true);
            Borderless = true;

            //--------------------------------------------------------

            LanguageSelect.ValueFormatter = LanguageValueFormatter;
            // Each selector follows the same order: the formatter is assigned, then the handler is
            // attached, then SetValueNoSignal loads the profile value. Opening the window
            // therefore does not run handlers that would write to the profile or save it.
            LanguageSelect.ValueChanged += OnLanguageChanged;

            var idx = LocaleToValue();
            Log.Debug($"[SettingsWindow] locale: {SaveSystem.Instance.CurProfile.locale} value: {idx}");
            LanguageSelect.SetValueNoSignal(idx);

            //---------------------------------------------------------

            WindowSizeSelect.ValueFormatter = WindowSizeFormatter;
            WindowSizeSelect.ValueChanged += OnWindowSizeChanged;
            // Index order puts ExtraSmall last, at 4, to match WindowSizeFormatter and
            // OnWindowSizeChanged. A WindowSizeType outside these five makes the switch expression
            // throw SwitchExpressionException.
            WindowSizeSelect.SetValueNoSignal(SaveSystem.Instance.CurProfile.WindowSize switch
                                                                {
                                                                            WindowSizeType.Small      => 0,
                                                                            WindowSizeType.Medium     => 1,
                                                                            WindowSizeType.Large      => 2,
                                                                            WindowSizeType.ExtraLarge => 3,
                                                                            WindowSizeType.ExtraSmall => 4
                                                                });

            //---------------------------------------------------------

            UISizeSelect.ValueFormatter = UISizeFormatter;
            UISizeSelect.ValueChanged += OnUISizeChanged;
            // Same index order as the window size selector, with ExtraSmall at 4.
            UISizeSelect.SetValueNoSignal(SaveSystem.Instance.CurProfile.UISize switch
                                                               {
                                                                           UISizeType.Small      => 0,
                                                                           UISizeType.Medium     => 1,
                                                                           UISizeType.Large      => 2,
                                                                           UISizeType.ExtraLarge => 3,
                                                                           UISizeType.ExtraSmall => 4
                                                               });

            //----------------------------------------------------------

            MasterVolumeSelect.ValueFormatter = IntStringFormatter;
            MasterVolumeSelect.ValueChanged += OnMasterVolumeChanged;
            // The slider shows the saved level, that level is remembered for unmuting, and the bus
            // is set now so the audio matches the profile as soon as the window opens.
            MasterVolumeSelect.SetValueNoSignal(SaveSystem.Instance.CurProfile.MainVolume);
            oldMasterVolume = SaveSystem.Instance.CurProfile.MainVolume;
            SetVolume("Master", SaveSystem.Instance.CurProfile.MainVolume);

            MasterVolumeToggle.ValueChanged += OnMasterVolumeToggleChanged;
            // The toggle reads as on for any level above zero; a saved level of 0 shows as muted.
            MasterVolumeToggle.SetToggledNoSignal(SaveSystem.Instance.CurProfile.MainVolume > 0);

            //--------------------

            MusicVolumeSelect.ValueFormatter = IntStringFormatter;
            MusicVolumeSelect.ValueChanged += OnBGMVolumeChanged;
            MusicVolumeSelect.SetValueNoSignal(SaveSystem.Instance.CurProfile.MusicVolume);
            oldMusicVolume = SaveSystem.Instance.CurProfile.MusicVolume;
            SetVolume("BGM", SaveSystem.Instance.CurProfile.MusicVolume);

            MusicVolumeToggle.ValueChanged += OnMusicVolumeToggleChanged;
            MusicVolumeToggle.SetToggledNoSignal(SaveSystem.Instance.CurProfile.MusicVolume  > 0);

            //---------------------

            SFXVolumeSelect.ValueFormatter = IntStringFormatter;
            SFXVolumeSelect.ValueChanged += OnSFXVolumeChanged;
            SFXVolumeSelect.SetValueNoSignal(SaveSystem.Instance.CurProfile.SfxVolume);
            oldSFXVolume = SaveSystem.Instance.CurProfile.SfxVolume;
            SetVolume("SFX", SaveSystem.Instance.CurProfile.SfxVolume);


            SFXVolumeToggle.ValueChanged += OnSFXVolumeToggleChanged;
            SFXVolumeToggle.SetToggledNoSignal(SaveSystem.Instance.CurProfile.SfxVolume > 0);


            //----------------------

            EnvVolumeSelect.ValueFormatter = IntStringFormatter;
            EnvVolumeSelect.ValueChanged += OnEnvVolumeChanged;
            EnvVolumeSelect.SetValueNoSignal(SaveSystem.Instance.CurProfile.EnvVolume);
            oldEnvVolume = SaveSystem.Instance.CurProfile.EnvVolume;
            SetVolume("ENV", SaveSystem.Instance.CurProfile.EnvVolume);

            EnvVolumeToggle.ValueChanged += OnEnvVolumeToggleChanged;
            EnvVolumeToggle.SetToggledNoSignal(SaveSystem.Instance.CurProfile.EnvVolume > 0);

            // 老板键按钮类型
            BossKeyTypeSelect.ValueFormatter = BossKeyTypeFormatter;
            BossKeyTypeSelect.ValueChanged += OnBosskeyTypeChanged;
            // The boss-key type is stored as an enum whose integer value is used directly as the
            // selector index.
            BossKeyTypeSelect.SetValueNoSignal(BossKeyTypeToValue());

            // 老板键
            bossKey = SaveSystem.Instance.CurProfile.BossKey;
            BossButtonLabel.Text = bossKey;

            // 总是置顶
            AlwaysOnTopToggle.Toggled = SaveSystem.Instance.CurProfile.AlwaysOnTop;
            // The toggle state is assigned before the handler is attached, so this initial
            // assignment cannot run the handler and save.
            AlwaysOnTopToggle.ValueChanged += OnAlwaysOnTopChanged;

            //--------------------

            _itemTips = GetNode<ItemTips>("Root/Control/ItemTips");
            // Both nodes are used only by OnCreditClicked, to show the credits and centre them.
            _background = GetNode<WindowDragger>("Root/Control/BG");

            SoundSystem.Instance.PlaySound("ui/UI_Shop_Show.wav");

            // Exactly one of the two DLC controls is visible, chosen by the subscription check.
            bool isSubscribedDlc = SteamManager.Instance.CheckIsSubscribedApp();
            dlcLock.Visible = !isSubscribedDlc;
            dlcUnLock.Visible = isSubscribedDlc;
        }

        /// <summary>
        /// Saves at once, then applies the flag to the root window so the change takes effect
        /// without reopening.
        /// </summary>
        private void OnAlwaysOnTopChanged(bool value)
        {
            SaveSystem.Instance.CurProfile.AlwaysOnTop = value;
            SaveSystem.Instance.SaveCurSave();

            GetTree().Root.AlwaysOnTop = value;
        }

        /// <summary>
        /// Language names are fixed native text and do not go through Tr, so this selector needs no
        /// refresh after a locale change.
        /// </summary>
        private string LanguageValueFormatter(int value) =>
                value switch
                {
                    0  => "简体中文",
                    1  => "繁體中文",
                    2  => "English",
                    3  => "日本語",
                    4  => "한국어",
                    5  => "Français",
                    6  => "Italiano",
                    7  => "Deutsch",
                    8  => "Español",
                    9  => "Русский",
                    10 => "Português",
                    _  => "English"
                };

        private string IntStringFormatter(int value) => value.ToString();

        /// <summary>
        /// Labels go through Tr, which is why OnLanguageChanged refreshes this selector.
        /// Out-of-range values show an empty label.
        /// </summary>
        private string WindowSizeFormatter(int value) =>
                value switch
                {
                    0 => Tr("Small"),
                    1 => Tr("Medium"),
                    2 => Tr("Big"),
                    3 => Tr("ExtraBig"),
                    4 => Tr("ExtraSmall"),
                    _ => ""
                };

        private string UISizeFormatter(int value) =>
                value switch
                {
                    0 => Tr("Small"),
                    1 => Tr("Medium"),
                    2 => Tr("Big"),
                    3 => Tr("ExtraBig"),
                    4 => Tr("ExtraSmall"),
                    _ => ""
                };

        /// <summary>
        /// The profile locale is set before ChangeLocale runs. The two Tr-based selectors are then
        /// refreshed so their labels appear in the new language, the profile is saved, and
        /// TranslationChanged is emitted last so other listeners see the finished state.
        /// </summary>
        private void OnLanguageChanged(int value)
        {
            var locale = ValueToLocale(value);
            SaveSystem.Instance.CurProfile.locale = locale;

            SaveSystem.Instance.ChangeLocale();

            WindowSizeSelect.Refresh();
            UISizeSelect.Refresh();
            SaveSystem.Instance.SaveCurSave();

            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.TranslationChanged);
        }

        private void OnWindowSizeChanged(int value)
        {
            // Each case writes the profile and notifies subscribers. A value outside 0–4 changes
            // nothing.
            switch (value)
            {
                case 0:
                    {
                        SaveSystem.Instance.CurProfile.WindowSize = WindowSizeType.Small;
                        SetWindowSize(SaveSystem.WindowSizeType.Small);
                        break;
                    }
                case 1:
                    {
                        SaveSystem.Instance.CurProfile.WindowSize = WindowSizeType.Medium;
                        SetWindowSize(SaveSystem.WindowSizeType.Medium);
                        break;
                    }
                case 2:
                    {
                        SaveSystem.Instance.CurProfile.WindowSize = WindowSizeType.Large;
                        SetWindowSize(SaveSystem.WindowSizeType.Large);
                        break;
                    }
                case 3:
                    {
                        SaveSystem.Instance.CurProfile.WindowSize = WindowSizeType.ExtraLarge;
                        SetWindowSize(SaveSystem.WindowSizeType.ExtraLarge);
                        break;
                    }
                case 4:
                    {
                        SaveSystem.Instance.CurProfile.WindowSize = WindowSizeType.ExtraSmall;
                        SetWindowSize(SaveSystem.WindowSizeType.ExtraSmall);
                        break;
                    }
            }
        }

        private void SetWindowSize(SaveSystem.WindowSizeType windowSize)
        {
            // Without subscribers this does nothing apart from the profile write done by the
            // caller.
            WindowSizeChanged?.Invoke(windowSize);
        }

        private void OnUISizeChanged(int value)
        {
            // Unlike window size, the profile write happens inside SetUISize, so each case only
            // maps the index to the enum.
            switch (value)
            {
                case 0:
                    {
                        SetUISize(SaveSystem.UISizeType.Small);
                        break;
                    }
                case 1:
                    {
                        SetUISize(SaveSystem.UISizeType.Medium);
                        break;
                    }
                case 2:
                    {
                        SetUISize(SaveSystem.UISizeType.Large);
                        break;
                    }
                case 3:
                    {
                        SetUISize(SaveSystem.UISizeType.ExtraLarge);
                        break;
                    }
                case 4:
                    {
                        SetUISize(SaveSystem.UISizeType.ExtraSmall);
                        break;
                    }
            }
        }

        private void SetUISize(SaveSystem.UISizeType windowSize)
        {
            // The profile is written before HUD.Instance.UpdateWindowSize is called, so that call
            // runs with the new size already stored.
            SaveSystem.Instance.CurProfile.UISize = windowSize;
            HUD.Instance.UpdateWindowSize();
        }

        /// <summary>
        /// Volumes are interpreted against a maximum of 100 unless a caller passes another maximum;
        /// every call in this class uses the default.
        /// </summary>
        private static void SetVolume(string busName, int volume, int maxVolume = 100)
        {
            SoundSystem.Instance.SetVolume(busName, volume, maxVolume);
        }

        /// <summary>
        /// Each Set*Volume helper applies the level to its bus and then records it in the profile;
        /// neither step saves to disk.
        /// </summary>
        private void SetMasterVolume(int value)
        {
            SetVolume("Master", value);
            SaveSystem.Instance.CurProfile.MainVolume = value;
        }

        private void SetMusicVolume(int value)
        {
            SetVolume("BGM", value);
            SaveSystem.Instance.CurProfile.MusicVolume = value;
        }

        private void SetSFXVolume(int value)
        {
            SetVolume("SFX", value);
            SaveSystem.Instance.CurProfile.SfxVolume = value;
        }

        private void SetEnvVolume(int value)
        {
            SetVolume("ENV", value);
            SaveSystem.Instance.CurProfile.EnvVolume = value;
        }

        /// <summary>
        /// Button handlers that set the window size directly. They do the same as the matching
        /// cases of OnWindowSizeChanged but do not move WindowSizeSelect to match.
        /// </summary>
        public void OnSmallSizeClicked()
        {
            SaveSystem.Instance.CurProfile.WindowSize = WindowSizeType.Small;
            SetWindowSize(SaveSystem.WindowSizeType.Small);
        }

        public void OnMiddleSizeClicked()
        {
            SaveSystem.Instance.CurProfile.WindowSize = WindowSizeType.Medium;
            SetWindowSize(SaveSystem.WindowSizeType.Medium);
        }

        public void OnBigSizeClicked()
        {
            SaveSystem.Instance.CurProfile.WindowSize = WindowSizeType.Large;
            SetWindowSize(SaveSystem.WindowSizeType.Large);
        }

        /// <summary>
        /// Keeps the toggle in step with the slider without firing the toggle handler, so dragging
        /// to 0 shows muted but leaves oldMasterVolume unchanged.
        /// </summary>
        public void OnMasterVolumeChanged(int value)
        {
            MasterVolumeToggle.SetToggledNoSignal(value > 0);
            SetMasterVolume(value);
        }

        private void OnMasterVolumeToggleChanged(bool toggled)
        {
            if (toggled)
            {
                // Example: muted from 70, so the old level is 70 and 70 is restored. If the
                // profile started at 0 and the toggle was never switched off, the old level is 0
                // and MaxValue is used.
                var value = oldMasterVolume > 0 ? oldMasterVolume : MasterVolumeSelect.MaxValue;
                MasterVolumeSelect.SetValueNoSignal(value);
                SetMasterVolume(value);
            }
            else
            {
                // Reads the slider at the moment of muting: drag from 80 to 30 and then mute, and
                // 30 is what comes back.
                oldMasterVolume = MasterVolumeSelect.Value;
                MasterVolumeSelect.SetValueNoSignal(MasterVolumeSelect.MinValue);
                SetMasterVolume(MasterVolumeSelect.MinValue);
            }
        }

        public void OnBGMVolumeChanged(int value)
        {
            // Does the same work as SetMusicVolume, written inline.
            MusicVolumeToggle.SetToggledNoSignal(value > 0);
            SetVolume("BGM", value);
            SaveSystem.Instance.CurProfile.MusicVolume = value;
        }

        private void OnMusicVolumeToggleChanged(bool toggled)
        {
            if (toggled)
            {
                // Same restore rule as master: the remembered level if above zero, otherwise
                // MaxValue.
                var value = oldMusicVolume > 0 ? oldMusicVolume : MusicVolumeSelect.MaxValue;
                MusicVolumeSelect.SetValueNoSignal(value);
                SetMusicVolume(value);
            }
            else
            {
                oldMusicVolume = MusicVolumeSelect.Value;
                MusicVolumeSelect.SetValueNoSignal(MusicVolumeSelect.MinValue);
                SetMusicVolume(MusicVolumeSelect.MinValue);
            }
        }

        public void OnSFXVolumeChanged(int value)
        {
            // Same pattern as the other volume sliders: sync the toggle silently, set the bus,
            // record the level in the profile.
            SFXVolumeToggle.SetToggledNoSignal(value > 0);
            SetVolume("SFX", value);
            SaveSystem.Instance.CurProfile.SfxVolume = value;
        }

        private void OnSFXVolumeToggleChanged(bool toggled)
        {
            if (toggled)
            {
                // Same restore rule as master: the remembered level if above zero, otherwise
                // MaxValue.
                var value = oldSFXVolume > 0 ? oldSFXVolume : SFXVolumeSelect.MaxValue;
                SFXVolumeSelect.SetValueNoSignal(value);
                SetSFXVolume(value);
            }
            else
            {
                oldSFXVolume = SFXVolumeSelect.Value;
                SFXVolumeSelect.SetValueNoSignal(SFXVolumeSelect.MinValue);
                SetSFXVolume(SFXVolumeSelect.MinValue);
            }
        }

        public void OnEnvVolumeChanged(int value)
        {
            // Same pattern as the other volume sliders: sync the toggle silently, set the bus,
            // record the level in the profile.
            EnvVolumeToggle.SetToggledNoSignal(value > 0);
            SetVolume("ENV", value);
            SaveSystem.Instance.CurProfile.EnvVolume = value;
        }

        private void OnEnvVolumeToggleChanged(bool toggled)
        {
            if (toggled)
            {
                // Same restore rule as master: the remembered level if above zero, otherwise
                // MaxValue.
                var value = oldEnvVolume > 0 ? oldEnvVolume : EnvVolumeSelect.MaxValue;
                EnvVolumeSelect.SetValueNoSignal(value);
                SetEnvVolume(value);
            }
            else
            {
                oldEnvVolume = EnvVolumeSelect.Value;
                EnvVolumeSelect.SetValueNoSignal(EnvVolumeSelect.MinValue);
                SetEnvVolume(EnvVolumeSelect.MinValue);
            }
        }

        public void OnHideChangePressed()
        {
            // The press sound plays on every press, even while a key is already being captured.
            SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

            if (hideChanging) return;
            hideChanging = true;
            // Placeholder text that stays until _Input accepts the next key.
            BossButtonLabel.Text = "输入中";
        }

        private void OnSaveLocationOpenPressed()
        {
            var godotPath = "user://saves";
            var fullPath = ProjectSettings.GlobalizePath(godotPath);
            // 处理Windows路径格式
            if (OS.GetName() == "Windows")
                fullPath = fullPath.Replace('/', '\\');
            GD.Print("OnSaveLocationOpenPressed path " + fullPath);
            OpenDirectoryInExplorer(fullPath);
        }

        public void OpenDirectoryInExplorer(string path)
        {
            // Missing directories are reported with PushError and nothing is launched.
            if (!DirAccess.DirExistsAbsolute(path))
            {
                GD.PushError("Directory does not exist: " + path);
                return;
            }

            try
            {
                // Windows opens the folder in Explorer, and macOS uses open -R to reveal it in
                // Finder. On any other OS nothing is launched and no error is reported.
                if (OS.GetName() == "Windows")
                    System.Diagnostics.Process.Start("explorer.exe", path);
                else if (OS.GetName() == "macOS")
                    System.Diagnostics.Process.Start("open", $"-R \"{path}\"");
            }
            catch (Exception e)
            {
                // Failures to start the process are caught and reported, so the window stays open.
                GD.PushError("Failed to open explorer: " + e.Message);
            }
        }

        public override void _Input(InputEvent @event)
        {
            base._Input(@event);

            // Key capture is active only after OnHideChangePressed.
            if (!hideChanging) return;

            // A modifier pressed on its own is ignored and capture continues, so the first other
            // key pressed becomes the boss key and ends capture.
            if (@event is InputEventKey keyEvent)
                if (keyEvent.Pressed)
                    if (keyEvent.Keycode != Key.Ctrl && keyEvent.Keycode != Key.Alt && keyEvent.Keycode != Key.Shift)
                    {
                        SetHideKey(keyEvent);
                        hideChanging = false;
                    }
        }

        private void SetHideKey(InputEventKey keyEvent)
        {
            // AsTextKeycode includes any held modifiers, so Ctrl held with F is stored as a
            // combined string rather than just the key.
            bossKey = keyEvent.AsTextKeycode();
            BossButtonLabel.Text = bossKey;

            // 保存老板键
            SaveSystem.Instance.CurProfile.BossKey = bossKey;
        }

        /// <summary>
        /// Indices 0–2 match the BossKeyType values used through OnBosskeyTypeChanged; other values
        /// show an empty label.
        /// </summary>
        private string BossKeyTypeFormatter(int value) =>
                value switch
                {
                    0 => Tr("BossKeyButton"),
                    1 => Tr("BossKeyHideAll"),
                    2 => Tr("BossKeyNote"),
                    _ => ""
                };

        private void OnBosskeyTypeChanged(int value)
        {
            // The selector index is cast straight to the enum with no range check.
            SaveSystem.Instance.CurProfile.BossKeyType = (HUD.BossKeyType)value;
        }

        private int BossKeyTypeToValue()
        {
            var type = SaveSystem.Instance.CurProfile.BossKeyType;
            return (int)type;
        }

        private void OnCreditClicked()
        {
            SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
            GD.Print("OnCreditClicked");
            _itemTips.ShowCredit();
            // Centres the tip over the background. Example: background at (100,50) with size
            // (400,300) and a frame of (200,100) gives (100+200-100, 50+150-50) = (200,150).
            _itemTips.GlobalPosition = _background.GlobalPosition + _background.Size / 2 - _itemTips.FrameSize / 2;
        }

        public void OnCloseClicked()
        {
            SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
            // Saves before closing, which persists the volume, UI size, window size and boss-key
            // changes that the handlers only stored in the profile.
            SaveSystem.Instance.SaveCurSave();
            HUD.Instance.Close("settings_window");
        }

        public void OnGMClicked()
        {
            HUD.Instance.Open("gm_window");
        }

        public void OnQuitClicked()
        {
            SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
            // The close-request notification goes to the whole tree before Quit, so nodes that
            // handle a user closing the window run that handling on this path too.
            GetTree().Root.PropagateNotification((int)NotificationWMCloseRequest);
            GetTree().Quit();
        }

        private void OnGotoUnlockDlcClicked()
        {
            SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

            // The version is prefixed with V and added to the store page query. The link is
            // wrapped in the Steam client URL scheme so the page opens inside Steam rather than in
            // a browser.
            var gameVersion = $"V{ProjectSettings.GetSetting("application/config/version")}";
            var storeLink = $"https://store.steampowered.com/app/4165260?utm_source=game{gameVersion}";
            var shellArg = $"steam://openurl/{storeLink}";
            OS.ShellOpen(shellArg);
            GD.Print("OnGotoUnlockDlcClicked");
        }
    }
}
