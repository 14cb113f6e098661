/*
 * Manages the game's pop-up views from one node. Open loads a scene by name, fits it to the screen
 * and the profile's UI size, places it at a saved or computed position, adds it to the current
 * scene and caches it. Close saves the window position back to the profile and frees the view. The
 * cache drives lookups, theme refresh, resizing and show/hide passes. A boss key arrives from both
 * GlobalSignals.WindowInput and _Input and toggles between hiding and showing the game according
 * to the profile's BossKeyType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;
namespace SELVILOR.UI
{
    [ScriptPath("res://scripts/UI/HUD.cs")]
    public partial class HUD : Node
    {
        private string _viewPath = "res://ui/";



        /// <summary>
        /// Views opened through Open, in opening order; entries leave on Close or when the node
        /// exits the tree.
        /// </summary>
        private List<Node> _viewCache;

        public static HUD Instance { get; private set; }

        /// <summary>
        /// Called by Open with each newly created view before it is cached, positioned or added to
        /// the tree; never called for an already open view.
        /// </summary>
        public Action<Node> ViewOpened;

        // 老板键状态？
        public enum BossKeyType
        {
            /// <summary>
            /// Button and Note both make HideGame and ShowGame emit GameShowOrHide instead of
            /// changing the root window mode.
            /// </summary>
            Button,
            // 隐藏全部
            HideAll,
            Note,
        }
        // 老板键触发时间
        private double bossKeyTriggerTime;

        /// <summary>
        /// Set on a boss key press and cleared by the next key release, so a second press event
        /// before a release does nothing.
        /// </summary>
        private bool isBossKeyPressd = false;
        public override void _Ready()
        {
            Stopwatch inst_sw = new Stopwatch();
            inst_sw.Start();
            // Only one HUD is kept: a duplicate queues itself for freeing and returns before it
            // can replace Instance or subscribe to WindowInput again.
            if (Instance != null)
            {
                QueueFree();
                return;
            }
            Instance = this;

            _viewCache = new List<Node>();
            GlobalSignals.Instance.WindowInput += OnBossKeyClick;
            inst_sw.Stop();
            Log.Debug($"[HUD] ready time: {inst_sw.ElapsedMilliseconds} ms");
        }

        public override void _Input(InputEvent @event)
        {
            base._Input(@event);

            if (@event is InputEventKey keyEvent)
            {
                OnBossKeyClick(keyEvent);
            }
        }

        /// <summary>
        /// Copies the root window's theme onto every cached Control or Window, then has the main
        /// world rebuild its theme when a World exists.
        /// </summary>
        public void UpdateWindowTheme()
        {
            foreach (var view in _viewCache)
            {
                //view是Control
                if (view is Control control)
                {
                    control.Theme = GetTree().Root.Theme;
                }
                //view是Window
                if (view is Window window)
                {
                    window.Theme = GetTree().Root.Theme;
                }
            }
            //更新公告气泡
            Main main = GetNode<Main>("/root/Main");
            if (main != null && main.World != null)
            {
                //重新初始化
                main.World.InitTheme();
            }
        }

        public bool TryFindView(string viewName, out Node view)
        {
            // Lookup uses the name converted by CapitalizeWithNoSpaces, so a view is found only
            // when its node name equals that form; Open builds the scene path from the unconverted
            // name.
            viewName = viewName.CapitalizeWithNoSpaces();
            _viewCache.RemoveAll(node => node == null); // clean up dead refs
            foreach (var cachedView in _viewCache)
            {
                if ((string)cachedView.Name == viewName)
                {
                    view = cachedView;
                    return true;
                }
            }

            view = null;
            return false;
        }

        public bool IsOpen(string viewName)
        {
            return TryFindView(viewName, out _);
        }

        public Node Open(string viewName, object args = null)
        {
            // An already open view is reused: a Window is shown and focused, and no new instance,
            // ViewOpened call or ViewOpened signal is produced.
            if (TryFindView(viewName, out Node window))
            {
                if (window is Godot.Window godotWindow)
                {
                    godotWindow.Show();
                    godotWindow.GrabFocus();
                }
                return window;
            }

            string path = _viewPath + viewName + ".tscn";
            if (!ResourceLoader.Exists(path))
            {
                return null;
            }

            var newView = ResourceLoader.Load<PackedScene>(path).Instantiate();

            //窗口大小处理
            if (newView is Window window1)
            {
                //检测屏幕尺寸（基于2160x1440的分辨率）
                var screenSize = DisplayServer.ScreenGetSize();
                var windowSizeTemp = window1.GetSize();

                // Stays 1 on screens of at least 2160x1440; on 1920x1080 it becomes min(1920/2160,
                // 1080/1440) = min(0.889, 0.75) = 0.75, the tighter axis.
                float screenScale = 1;

                if (screenSize.X < 2160 || screenSize.Y < 1440)
                {
                    // 计算缩放比例，确保窗口能适配边界
                    screenScale = Mathf.Min((float)screenSize.X / 2160f, (float)screenSize.Y / 1440f);
                }
                // These five window types get an extra 0.85 factor on any screen, so they shrink
                // even on a large screen.
                if (window1 is ShopWindow || window1 is BagWindow || window1 is DecorationBagWindow || window1 is ToyWindow || window1 is LobbyListWindow)
                {
                    screenScale *= 0.85f;
                }

                var windowSize = windowSizeTemp;
                // Resizes only when the scale is at most 0.99; an 800x600 window at 0.75 becomes
                // 600x450.
                if (screenScale <= 0.99f)
                {
                    windowSize = new Vector2I(Mathf.RoundToInt(windowSizeTemp.X * screenScale), Mathf.RoundToInt(windowSizeTemp.Y * screenScale));
                    window1.SetSize(windowSize);
                }

                var uiscale = GetUISize(SaveSystem.Instance.CurProfile.UISize);
                if (window1 is WindowBase baseWindow)
                {
                    baseWindow.ViewName = viewName;
                    // OnOpen gets args before RegisterEvent runs, and SetInitialSize receives the
                    // screen-fitted size before the UI multiplier is applied.
                    baseWindow.OnOpen(args);
                    baseWindow.RegisterEvent();
                    baseWindow.SetInitialSize(windowSize, screenScale);
                    // With uiscale 1.5, 600x450 becomes 900x675; windows not derived from
                    // WindowBase keep the screen-fitted size.
                    var newWindowSize = new Vector2I(Mathf.RoundToInt(windowSize.X * uiscale), Mathf.RoundToInt(windowSize.Y * uiscale));
                    GD.Print($"SetWindow {window1.GetType().Name} {windowSize} | {uiscale} | {newWindowSize}");
                    window1.SetSize(newWindowSize);
                }

                // When one of these types exposes a ClickArea, it is stored on the WindowBase and
                // applied as the mouse passthrough shape at the combined screen and UI scale.
                Polygon2D windowAllArea = null;
                if (window1 is ShopWindow shopWin)
                {
                    windowAllArea = shopWin.ClickArea;
                }
                else if (window1 is BagWindow bagWin)
                {
                    windowAllArea = bagWin.ClickArea;
                }
                else if (window1 is DecorationBagWindow decoWin)
                {
                    windowAllArea = decoWin.ClickArea;
                }
                else if (window1 is FamilyWindow familyWin)
                {
                    windowAllArea = familyWin.ClickArea;
                }
                else if (window1 is SettingsWindow settingsWin)
                {
                    windowAllArea = settingsWin.ClickArea;
                }
                else if (window1 is ToyWindow toyWin)
                {
                    windowAllArea = toyWin.ClickArea;
                }
                if (windowAllArea != null)
                {

                    if (window1 is WindowBase hudwin)
                    {
                        hudwin.ClickArea = windowAllArea;
                    }
                    SetClickAreaWithScale(window1, windowAllArea, screenScale * uiscale);
                }

                // AlwaysOnTop is only ever set to true here; a false profile flag keeps the
                // scene's own setting.
                if (SaveSystem.Instance.CurProfile.AlwaysOnTop)
                {
                    window1.AlwaysOnTop = SaveSystem.Instance.CurProfile.AlwaysOnTop;
                }
            }

            GD.Print("[HUD] Opening " + viewName);
            ViewOpened?.Invoke(newView);

            // Cached before entering the tree; the handler removes the entry whenever the node
            // leaves, including frees not made by Close.
            _viewCache.Add(newView);
            newView.TreeExiting += () =>
            {
                _viewCache.Remove(newView);
            };

            //从Profile里记录的值叠加位置
            if (newView is Window posWindow)
            {
                // A position saved by Close is reused only when CheckToUseMemeryPos places the
                // window's center on the current screen.
                if (SaveSystem.Instance.CurProfile != null && SaveSystem.Instance.CurProfile.WindowPositions.TryGetValue(viewName, out var pos) && CheckToUseMemeryPos(pos, posWindow.Size))
                {
                    posWindow.Position = pos;
                }
                else
                {
                    //计算偏移量
                    if (viewName != "decoration_window" && viewName != "loading_window")
                    {
                        // Reached for every view except decoration_window and loading_window. The
                        // default is the root position shifted left by the root width plus a fixed
                        // offset: a root at (1000,200) sized 400x300 gives (1000-400+700, 200-120)
                        // = (1300,80).
                        var rootWindow = GetTree().Root;
                        var newPos = rootWindow.Position + new Vector2I(-rootWindow.Size.X, 0) + new Vector2I(700, -120);
                        if (viewName == "edit_eggo_window")
                        {
                            newPos = rootWindow.Position + new Vector2I(-rootWindow.Size.X, 0) + new Vector2I(800, 200);
                        }
                        else if (viewName == "guide_window")
                        {
                            newPos = rootWindow.Position + new Vector2I(-rootWindow.Size.X, 0) + new Vector2I(600, 500);
                        }
                        // Clamps only against the screen's top-left corner; a computed X of -50
                        // with the screen at (0,0) becomes 0.
                        var displayPos = DisplayServer.ScreenGetPosition();
                        if (newPos.X < displayPos.X)
                        {
                            newPos.X = displayPos.X;
                        }
                        if (newPos.Y < displayPos.Y)
                        {
                            newPos.Y = displayPos.Y;
                        }
                        Log.Debug($"[HUD] rootWindow position: {rootWindow.Position} newPos: {newPos}");
                        posWindow.Position = newPos;
                    }
                }
            }

            // The view is added under the current scene, not under HUD, and after its position has
            // been set.
            GetTree().GetCurrentScene().AddChild(newView);

            //设置主题
            if (newView is Control control)
            {
                control.Theme = GetTree().Root.Theme;
            }

            //设置主题
            if (newView is Window window2)
            {
                window2.Theme = GetTree().Root.Theme;
            }

            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ViewOpened, viewName);
            return newView;
        }

        /// <summary>
        /// 根据窗口缩放设置
        /// </summary>
        /// <param name="window"></param>
        /// <param name="polygon"></param>
        /// <param name="scale"></param>
        private static void SetClickAreaWithScale(Window window, Polygon2D polygon, float scale)
        {
            GD.Print("SetWindowScale " + scale.ToString());
            var polygonScaled = polygon.Polygon;
            for (var i = 0; i < polygonScaled.Length; i++)
            {
                // The polygon's Offset is added before scaling, so point (10,20) with offset (5,5)
                // at scale 1.125 becomes (16.875,28.125).
                polygonScaled[i] = (polygonScaled[i] + polygon.Offset) * scale;
            }
            window.SetMousePassthroughPolygon(polygonScaled);
        }

        public void Close(string viewName)
        {
            // Unknown names are ignored. A Window's position is stored under the raw view name,
            // added or overwritten, which is the key Open reads back.
            if (TryFindView(viewName, out var view))
            {
                GD.Print("[HUD] Closing " + viewName);

                if (view is Window window)
                {
                    if (SaveSystem.Instance.CurProfile != null)
                    {
                        if (!SaveSystem.Instance.CurProfile.WindowPositions.TryAdd(viewName, window.Position))
                        {
                            SaveSystem.Instance.CurProfile.WindowPositions[viewName] = window.Position;
                        }
                    }
                }
                // QueueFree defers deletion, so the entry is removed now; the later TreeExiting
                // Remove then finds nothing.
                view.QueueFree();
                _viewCache.Remove(view);
            }
        }

        public void ShowOrHideAllWindow(bool isShow)
        {
            // Walks backward so the remaining indices stay valid if an entry leaves the list
            // during the loop.
            for (var i = _viewCache.Count - 1; i >= 0; i--)
            {
                GD.Print(_viewCache[i].Name + " " + _viewCache[i].GetType());
                // Under HideAll, hiding closes WindowBase windows through CloseSelf and hides
                // other windows, while plain Controls are left untouched both ways.
                var bossKeyType = SaveSystem.Instance.CurProfile.BossKeyType;
                if (_viewCache[i] is Window window)
                {
                    if (isShow)
                        window.Show();
                    else
                    {
                        if (bossKeyType == BossKeyType.HideAll && _viewCache[i] is WindowBase windowBase)
                        {
                            windowBase.CloseSelf();
                        }
                        else
                        {
                            window.Hide();
                        }
                    }
                }
                else
                {
                    if (bossKeyType != BossKeyType.HideAll && _viewCache[i] is Control c)
                    {
                        if (isShow)
                            c.Show();
                        else
                            c.Hide();
                    }
                }
            }
        }

        bool _lastIsHide;
        /// <summary>
        /// Compares the key's text keycode with the profile's BossKey. Echo events are skipped, and
        /// isBossKeyPressd allows only one toggle per press even if the press arrives through both
        /// _Input and WindowInput.
        /// </summary>
        void OnBossKeyClick(InputEventKey keyEvent)
        {
            if (keyEvent.Pressed)
            {
                if (keyEvent.AsTextKeycode() == SaveSystem.Instance.CurProfile.BossKey)
                {
                    //不是长按引起的
                    if (!keyEvent.Echo)
                    {
                        //没有被长按时
                        if (!isBossKeyPressd)
                        {
                            isBossKeyPressd = true;
                            bossKeyTriggerTime = Time.GetUnixTimeFromSystem();
                            var bossKeyType = SaveSystem.Instance.CurProfile.BossKeyType;
                            // HideAll decides from the actual window mode; the other types toggle
                            // on _lastIsHide.
                            if (bossKeyType == BossKeyType.HideAll)
                            {
                                if (DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Minimized)
                                    ShowGame();
                                else
                                    HideGame();
                            }
                            else
                            {
                                if (_lastIsHide)
                                {
                                    ShowGame();
                                }
                                else
                                {
                                    HideGame();
                                }
                            }

                        }
                    }
                }
            }
            else
            {
                // Any key release clears the guard, not only the boss key.
                isBossKeyPressd = false;
            }
        }

        /// <summary>
        /// Minimizes the root under HideAll or emits GameShowOrHide false under Button or Note,
        /// then hides cached views and records the state for the next toggle.
        /// </summary>
        public void HideGame()
        {
            var bossKeyType = SaveSystem.Instance.CurProfile.BossKeyType;
            GD.Print("HideGame " + bossKeyType.ToString());
            if (bossKeyType == BossKeyType.HideAll)
            {
                GetTree().Root.Mode = Window.ModeEnum.Minimized;
            }
            else if (bossKeyType == BossKeyType.Button || bossKeyType == BossKeyType.Note)
            {
                //显示隐藏按钮
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.GameShowOrHide, false);
            }
            ShowOrHideAllWindow(false);
            _lastIsHide = true;
        }

        public void ShowGame()
        {
            GD.Print("ShowGame");
            var bossKeyType = SaveSystem.Instance.CurProfile.BossKeyType;
            if (bossKeyType == BossKeyType.HideAll)
            {
                GetTree().Root.Mode = Window.ModeEnum.Windowed;
            }
            else if (bossKeyType == BossKeyType.Button || bossKeyType == BossKeyType.Note)
            {
                GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.GameShowOrHide, true);
            }
            ShowOrHideAllWindow(true);
            _lastIsHide = false;
        }



        //条件1. 判断上次关闭的位置是否在某屏幕内，不是的话直接弹出
        private bool CheckToUseMemeryPos(Vector2I lastClosedPos, Vector2I windowSize)
        {
            //判断窗口中间位置是否在某屏幕内
            var center = lastClosedPos + new Vector2I(windowSize.X / 2, windowSize.Y / 2);
            // Strictly tests the saved rectangle's center against the current screen's origin and
            // usable size: a saved (-500,100) for a 400x300 window has center (-300,250), which
            // falls outside a screen at (0,0).
            var displayPos = DisplayServer.ScreenGetPosition();
            var displaySize = DisplayServer.ScreenGetUsableRect().Size;
            if (displayPos.X < center.X && center.X < displayPos.X + displaySize.X && displayPos.Y < center.Y && center.Y < displayPos.Y + displaySize.Y)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the profile setting to a multiplier from 0.3 to 2; unlisted values give 1.
        /// </summary>
        private float GetUISize(SaveSystem.UISizeType type)
        {
            return type switch
            {
                SaveSystem.UISizeType.ExtraSmall => 0.3f,
                SaveSystem.UISizeType.Small => 0.5f,
                SaveSystem.UISizeType.Medium => 1f,
                SaveSystem.UISizeType.Large => 1.5f,
                SaveSystem.UISizeType.ExtraLarge => 2f,
                _ => 1f
            };
        }

        /// <summary>
        /// Starts from InitialSize instead of the current size, so repeated calls do not compound:
        /// 600x450 at Small becomes 300x225. Click areas are rescaled by InitialSizeScale times the
        /// multiplier.
        /// </summary>
        public void UpdateWindowSize()
        {
            var uiscale = GetUISize(SaveSystem.Instance.CurProfile.UISize);
            for (var i = 0; i < _viewCache.Count; i++)
            {
                var view = _viewCache[i];
                if (view is WindowBase baseWindow)
                {
                    var initailSize = baseWindow.InitialSize;
                    var newWindowSize = new Vector2I(Mathf.RoundToInt(initailSize.X * uiscale), Mathf.RoundToInt(initailSize.Y * uiscale));
                    baseWindow.SetSize(newWindowSize);
                    GD.Print($"SetWindow {baseWindow.Name} {initailSize} | {uiscale} | {newWindowSize}");
                    if (baseWindow.ClickArea != null)
                    {
                        SetClickAreaWithScale(baseWindow, baseWindow.ClickArea, baseWindow.InitialSizeScale * uiscale);
                    }
                }
            }
        }
    }
}
