/*
 * Runs the game end to end under xUnit. It covers booting to the menu, autosave and quit saves,
 * hourly backups, the save window, settings, the boss key, the click-through area, window
 * dragging, the single-instance lock, the cursor, the opening guide and quests, pet naming, sound,
 * and input speed-up. Each scenario boots a GameHost and acts through HUD views, GlobalSignals
 * emits and pushed input events. It then checks singleton state, files under the host's UserDir
 * and an empty Tree.Errors list. Persistence is checked by closing one host and booting another on
 * the same UserDir, so the second boot must read back what the first wrote.
 */
using System.IO;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.UI;
using Xunit;

namespace Game.Tests;

public class ProgramTests
{
	[Fact]
	public void P1_StartLoadsWorldAndLobbyAndOpensTheMenu()
	{
		bool gameLoaded = false;
		// The handler is subscribed only after Boot returns, so the flag proves GameLoaded fires
		// during the run that follows, not inside Boot itself.
		using var host = GameHost.Boot();
		GlobalSignals.Instance.GameLoaded += () => gameLoaded = true;
		// The second argument bounds how long RunUntil waits for the main menu to open.
		host.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);

		Assert.True(gameLoaded);
		Assert.True(host.Main.IsNodeReady());
		Assert.NotNull(host.Main.World);
		// Requires the World property to be the very node found at Main/World in the tree, not a
		// detached copy.
		Assert.Same(host.Main.World, host.Tree.Root.GetNodeOrNull("Main/World"));
		Assert.NotNull(Lobby.Instance);
		Assert.True(HUD.Instance.IsOpen("main_menu"));
		Assert.False(HUD.Instance.IsOpen("loading_window"));
		Assert.True(File.Exists(Path.Combine(host.UserDir, "saves/1.0/profile")));
		// The save file name is "save_" plus the SaveNameId of the profile's first SaveInfo, and
		// boot has already written it alongside the profile.
		Assert.True(File.Exists(Path.Combine(host.UserDir, "saves/1.0/save_" + SaveSystem.Instance.CurProfile.SaveInfos[0].SaveNameId)));
		Assert.Empty(host.Tree.Errors);
	}

	/// <summary>Boots and runs until the world is loaded and the menu is open.</summary>
	internal static GameHost BootToMenu(string userDir = null)
	{
		// A null userDir is passed straight to Boot. The caller owns the returned host and must
		// dispose or close it.
		var host = GameHost.Boot(userDir);
		host.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);
		return host;
	}

	/// <summary>
	/// Snapshots everything under userDir/saves into a new temp folder, keeping relative paths, so
	/// the copy can be booted as a user folder of its own. For example, userDir/saves/1.0/profile
	/// lands at copy/saves/1.0/profile.
	/// </summary>
	private static string CopySaves(string userDir)
	{
		// The "N" format gives 32 hex digits without hyphens, so each call gets a fresh folder and
		// File.Copy never meets an existing target.
		var copy = Path.Combine(Path.GetTempPath(), "pet-tests", System.Guid.NewGuid().ToString("N"));
		foreach (var file in Directory.GetFiles(Path.Combine(userDir, "saves"), "*", SearchOption.AllDirectories))
		{
			var target = Path.Combine(copy, Path.GetRelativePath(userDir, file));
			// File.Copy does not create folders, so each file's parent chain is created first;
			// this is a no-op when it already exists.
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file, target);
		}
		return copy;
	}

	[Fact]
	public void P2_SavesEveryTenSecondsAndOnQuitAndTheNextStartReadsThemBack()
	{
		// Not wrapped in using because the host is closed by hand before a second host boots on
		// the same folder.
		var host = BootToMenu();
		var saveFile = Path.Combine(host.UserDir, "saves/1.0/save_" + SaveSystem.Instance.CurProfile.SaveInfos[0].SaveNameId);
		// Read before any change, so this checks the format written at boot.
		Assert.DoesNotContain("{", File.ReadAllText(saveFile));

		SaveSystem.Instance.Money = 777;
		// Running 11 passes the ten-second autosave interval, so the 777 balance is on disk when
		// the snapshot is taken.
		host.Run(11);
		var autosaved = CopySaves(host.UserDir);
		// These values change after the snapshot, so only the save written on quit can carry them
		// to the next boot.
		SaveSystem.Instance.Money = 888;
		Player.Instance.Strength = 5;
		var menu = (MainMenu)HUD.Instance.Open("main_menu");
		// Quitting takes two steps: the quit button and then the confirm handler, which is invoked
		// through Godot's Call by its generated method name.
		menu.OnQuitPressed();
		menu.Call(MainMenu.MethodName.OnBtnQuitGameConfirmClick);
		Assert.True(host.Tree.QuitRequested);
		Assert.Empty(host.Tree.Errors);
		host.Close();

		using (var next = BootToMenu(host.UserDir))
		{
			Assert.Equal(888, SaveSystem.Instance.Money);
			Assert.Equal(5, Player.Instance.Strength);
			Assert.Empty(next.Tree.Errors);
		}
		// The autosave copy was taken before Strength was set to 5, so this boot sees the
		// autosaved 777 and a Strength of 1.
		using var fromAutosave = BootToMenu(autosaved);
		Assert.Equal(777, SaveSystem.Instance.Money);
		Assert.Equal(1, Player.Instance.Strength);
		Assert.Empty(fromAutosave.Tree.Errors);
	}

	[Fact]
	public void P2_HourlyBackupCopiesTheSavesAndKeepsFive()
	{
		// The user folder is built before boot with five backup folders whose names are numbers,
		// so the backup pass finds a full set on its first run.
		var userDir = Path.Combine(Path.GetTempPath(), "pet-tests", System.Guid.NewGuid().ToString("N"));
		foreach (var old in new[] { "1000", "2000", "3000", "4000", "5000" })
			Directory.CreateDirectory(Path.Combine(userDir, "saves/bk", old));
		using var host = BootToMenu(userDir);

		// Runs the tree through the hourly interval the backup uses, with 600 as the second
		// argument.
		StandIn.Run(host.Tree, 3600, 600);

		// One new backup plus the five old ones makes six, and trimming back to five must drop
		// 1000, the smallest name. The single name above 5000 is therefore the new backup.
		var backups = Directory.GetDirectories(Path.Combine(userDir, "saves/bk")).Select(Path.GetFileName).ToList();
		Assert.Equal(5, backups.Count);
		Assert.DoesNotContain("1000", backups);
		var newest = backups.Single(b => long.Parse(b) > 5000);
		// A backup holds the files flat, profile and save_0, with no 1.0 subfolder in between.
		Assert.True(File.Exists(Path.Combine(userDir, "saves/bk", newest, "profile")));
		Assert.True(File.Exists(Path.Combine(userDir, "saves/bk", newest, "save_0")));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void P3_SaveWindowLoadsRenamesDeletesAndUnlocksSlots()
	{
		using var host = BootToMenu();
		var first = SaveSystem.Instance.CurSave;
		// The new save goes into the second slot, so RecentSaveIdx becomes 1.
		SaveSystem.Instance.CreateNewSave();
		Assert.Equal(1, SaveSystem.Instance.CurProfile.RecentSaveIdx);
		SaveSystem.Instance.CurProfile.step = GuideSystem.Instance.OpenSaveUIStep;
		var menu = (MainMenu)HUD.Instance.Open("main_menu");
		menu.Call(MainMenu.MethodName.OnSavePressed);
		var window = (SaveWindow)HUD.Instance.Open("save_window");
		// Two frames let the window build its cells before they are clicked.
		host.Frames(2);

		window.Call(SaveWindow.MethodName.OnCellClick, 0, true);
		window.Call(SaveWindow.MethodName.OnBtnLoadSaveClick);
		// Loading slot 0 brings back the very save object held before CreateNewSave, and the
		// window closes itself after loading.
		Assert.Same(first, SaveSystem.Instance.CurSave);
		Assert.False(HUD.Instance.IsOpen("save_window"));

		window = (SaveWindow)HUD.Instance.Open("save_window");
		host.Frames(2);
		window.Call(SaveWindow.MethodName.OnCellClick, 1, true);    // not the current save
		window.Call(SaveWindow.MethodName.OnBtnChangeClick);
		var nameEdit = window.Get("_nameEdit").As<LineEdit>();
		// Moving the caret to the end makes the insert append to the current name instead of
		// replacing it.
		nameEdit.CaretColumn = nameEdit.Text.Length;
		nameEdit.InsertTextAtCaret("加微信");
		window.Call(SaveWindow.MethodName.OnBtnChangeNameOKClick);
		host.Close();

		using var next = BootToMenu(host.UserDir);
		// Checked after a restart, so the rename must be saved. "Eggo" keeps its four letters, and
		// each of the three appended characters comes back as an asterisk.
		Assert.Equal("Eggo***", SaveSystem.Instance.SaveList[1].Name);
		window = (SaveWindow)HUD.Instance.Open("save_window");
		next.Frames(2);
		window.Call(SaveWindow.MethodName.OnCellClick, 1, true);
		window.Call(SaveWindow.MethodName.OnBtnDeleteClick);
		// Deleting needs the confirm step. Afterwards one save remains and its file, save_1, is
		// gone from the shared user folder.
		window.Call(SaveWindow.MethodName.OnBtnConfirmOKClick);
		Assert.Single(SaveSystem.Instance.SaveList);
		Assert.False(File.Exists(Path.Combine(host.UserDir, "saves/1.0/save_1")));

		SaveSystem.Instance.Money = 600;
		// Slot 5 is clicked as locked. Starting from 600, the unlock raises the count to 6 and
		// leaves 100, a charge of 500.
		window.Call(SaveWindow.MethodName.OnCellClick, 5, false);
		Assert.Equal(6, SaveSystem.Instance.CurProfile.UnlockedSaveCount);
		Assert.Equal(100, SaveSystem.Instance.Money);
		Assert.Empty(host.Tree.Errors);
		Assert.Empty(next.Tree.Errors);
	}

	[Fact]
	public void P4_SettingsChangeLanguageSizesVolumesBossKeyAndTopmost()
	{
		using var host = BootToMenu();
		bool translated = false;
		GlobalSignals.Instance.TranslationChanged += () => translated = true;
		var menu = (MainMenu)HUD.Instance.Open("main_menu");
		menu.Call(MainMenu.MethodName.OnSettingPressed);
		var settings = (SettingsWindow)HUD.Instance.Open("settings_window");
		host.Frames(2);

		// One right step moves the locale to ja. It must update both the profile and
		// TranslationServer and raise TranslationChanged.
		settings.LanguageSelect.OnRightArrowClick();
		Assert.Equal("ja", SaveSystem.Instance.CurProfile.locale);
		Assert.Equal("ja", TranslationServer.GetLocale());
		Assert.True(translated);

		Assert.Equal(SaveSystem.WindowSizeType.Small, SaveSystem.Instance.CurProfile.WindowSize);
		// One step from Small gives Medium, which resizes the OS window to 1200 by 1200.
		settings.WindowSizeSelect.OnRightArrowClick();
		Assert.Equal(SaveSystem.WindowSizeType.Medium, SaveSystem.Instance.CurProfile.WindowSize);
		Assert.Equal(new Vector2I(1200, 1200), DisplayServer.WindowGetSize());

		var size = settings.Size;
		settings.UISizeSelect.OnRightArrowClick();
		Assert.Equal(SaveSystem.UISizeType.Large, SaveSystem.Instance.CurProfile.UISize);
		// Large scales the window's InitialSize by 1.5 and rounds each axis, so 400 by 300 would
		// become 600 by 450.
		Assert.Equal(new Vector2I(Mathf.RoundToInt(settings.InitialSize.X * 1.5f), Mathf.RoundToInt(settings.InitialSize.Y * 1.5f)), settings.Size);

		settings.MusicVolumeSelect.OnLeftArrowClick();
		Assert.Equal(99, SaveSystem.Instance.CurProfile.MusicVolume);
		// The toggle mutes to 0, which puts the Master bus at -80 dB. Pressing it again restores
		// 100 and 0 dB.
		settings.MasterVolumeToggle.OnTogglePressed();
		Assert.Equal(0, SaveSystem.Instance.CurProfile.MainVolume);
		Assert.Equal(-80, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")));
		settings.MasterVolumeToggle.OnTogglePressed();
		Assert.Equal(100, SaveSystem.Instance.CurProfile.MainVolume);
		Assert.Equal(0, AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")));

		settings.OnHideChangePressed();
		// OnHideChangePressed arms key capture, so the next key event is stored as the boss key in
		// the "Ctrl+F2" text form.
		settings._Input(new InputEventKey { Keycode = Key.F2, Pressed = true, CtrlPressed = true });
		Assert.Equal("Ctrl+F2", SaveSystem.Instance.CurProfile.BossKey);

		settings.AlwaysOnTopToggle.OnTogglePressed();
		Assert.True(host.Tree.Root.AlwaysOnTop);

		// The credits and open-save-location handlers are invoked only to show they run without
		// logging errors.
		settings.Call(SettingsWindow.MethodName.OnCreditClicked);
		settings.Call(SettingsWindow.MethodName.OnSaveLocationOpenPressed);
		Assert.False(settings.Get("dlcUnLock").As<Control>().Visible);
		settings.OnCloseClicked();
		Assert.False(HUD.Instance.IsOpen("settings_window"));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void P5_BossKeyHidesTheGameAndTheNoteKeepsItsText()
	{
		// Closed by hand later so the note text can be read back by a second boot on the same
		// folder.
		var host = BootToMenu();
		// Both overlays start hidden, so any visibility change below comes from the boss key.
		HideOverlays(host);
		var world = host.Main.World;
		var bossKey = host.Main.GetNode<Node2D>("BossKey");
		var ctrlF1 = new InputEventKey { Keycode = Key.F1, Pressed = true, CtrlPressed = true };
		var release = new InputEventKey { Keycode = Key.F1, Pressed = false, CtrlPressed = true };

		// Each toggle pushes a Ctrl+F1 press and its matching release. The default boss key type
		// shows the BossKey overlay and hides the world.
		host.Tree.PushInput(ctrlF1);
		host.Tree.PushInput(release);
		Assert.True(bossKey.Visible);
		Assert.False(world.Visible);
		host.Main.GetNode<BossKey>("BossKey").OnBtnBossKeyClick();
		Assert.False(bossKey.Visible);
		Assert.True(world.Visible);

		// With HideAll, the key minimizes the root window and closes open HUD views such as
		// settings. A second press restores Windowed mode.
		SaveSystem.Instance.CurProfile.BossKeyType = HUD.BossKeyType.HideAll;
		HUD.Instance.Open("settings_window");
		host.Tree.PushInput(ctrlF1);
		host.Tree.PushInput(release);
		Assert.Equal(Window.ModeEnum.Minimized, host.Tree.Root.Mode);
		Assert.False(HUD.Instance.IsOpen("settings_window"));
		host.Tree.PushInput(ctrlF1);
		host.Tree.PushInput(release);
		Assert.Equal(Window.ModeEnum.Windowed, host.Tree.Root.Mode);

		SaveSystem.Instance.CurProfile.BossKeyType = HUD.BossKeyType.Note;
		host.Tree.PushInput(ctrlF1);
		host.Tree.PushInput(release);
		var note = host.Main.GetNode<Note>("Note");
		Assert.True(note.Visible);
		// Text typed into the note must survive a restart, where GetNoteString(1) returns it.
		note.Get("txtEdit").As<TextEdit>().InsertTextAtCaret("buy milk");
		note.OnBtnCloseClick();
		Assert.False(note.Visible);
		Assert.Empty(host.Tree.Errors);
		host.Close();

		using var next = BootToMenu(host.UserDir);
		Assert.Equal("buy milk", SaveSystem.Instance.GetNoteString(1));
		Assert.Empty(next.Tree.Errors);
	}

	[Fact]
	public void P6_ClickAreaShapesThePassthroughAndDragsMoveTheWindows()
	{
		var host = BootToMenu();
		HideOverlays(host);

		// ChestHeight 300 moves polygon point 4 to (1200, 176). The passthrough region is that
		// polygon times 0.7: 1200 × 0.7 = 840 and 176 × 0.7 = 123.2.
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.ChestHeight, 300);
		Assert.Equal(new Vector2(1200, 176), host.Main.ClickArea.Polygon[4]);
		Assert.Equal(840, DisplayServer.MousePassthrough[4].X, 0.01);
		Assert.Equal(176 * 0.7, DisplayServer.MousePassthrough[4].Y, 0.01);

		var settings = (SettingsWindow)HUD.Instance.Open("settings_window");
		host.Frames(1);
		var background = settings.GetNode<WindowDragger>("Root/Control/BG");
		// The background is sized so the right press at local (10, 10) lands on it.
		background.Size = new Vector2(400, 300);
		var windowStart = settings.Position;
		// Pressing at global (500, 500) and releasing at (530, 520) moves the settings window by
		// (30, 20).
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true, Position = new Vector2(10, 10), GlobalPosition = new Vector2(500, 500) });
		host.Tree.PushInput(new InputEventMouseMotion { GlobalPosition = new Vector2(530, 520) });
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = false, GlobalPosition = new Vector2(530, 520) });
		Assert.Equal(windowStart + new Vector2I(30, 20), settings.Position);
		settings.OnCloseClicked();

		bool dragBegan = false;
		GlobalSignals.Instance.DragWindowBegan += () => dragBegan = true;
		// A fresh dragger is attached under Main and told the mouse entered, which arms
		// right-button dragging of the main OS window.
		var dragger = new RightMouseButtonDragger();
		host.Main.AddChild(dragger);
		dragger.Call(RightMouseButtonDragger.MethodName.OnMouseEnter);
		var mainStart = DisplayServer.WindowGetPosition();
		// Pressing at (1500, 900) and moving to (1400, 850) gives a delta of (-100, -50). The OS
		// window position and the profile's WindowPosition must both follow it.
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true, GlobalPosition = new Vector2(1500, 900) });
		host.Tree.PushInput(new InputEventMouseMotion { GlobalPosition = new Vector2(1400, 850) });
		host.Frames(1);
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = false, GlobalPosition = new Vector2(1400, 850) });
		Assert.True(dragBegan);
		Assert.Equal(mainStart - new Vector2I(100, 50), DisplayServer.WindowGetPosition());
		Assert.Equal(mainStart - new Vector2I(100, 50), SaveSystem.Instance.CurProfile.WindowPosition);
		Assert.Empty(host.Tree.Errors);
		host.Close();

		// A plain Boot, without running to the menu, must already restore the saved position.
		using var next = GameHost.Boot(host.UserDir);
		Assert.Equal(mainStart - new Vector2I(100, 50), DisplayServer.WindowGetPosition());
		Assert.Empty(next.Tree.Errors);
	}

	[Fact]
	public void P7_ASecondCopyOnTheSameUserFolderQuits()
	{
		var first = GameHost.Boot();
		// Boot creates game.lock in the user folder, and a WM close request must delete it again.
		var lockFile = Path.Combine(first.UserDir, "game.lock");
		Assert.True(File.Exists(lockFile));
		first.Tree.Root.PropagateNotification((int)Node.NotificationWMCloseRequest);
		Assert.False(File.Exists(lockFile));
		first.Close();

		var second = GameHost.Boot(first.UserDir);
		Assert.False(second.Tree.QuitRequested);
		Assert.Empty(second.Tree.Errors);
		// The second host is still running with its lock in place, so a third boot on the same
		// folder asks to quit.
		using var third = GameHost.Boot(first.UserDir);
		Assert.True(third.Tree.QuitRequested);
	}

	[Fact]
	public void P8_SetCursorTypeChangesTheCursorPicture()
	{
		using var host = BootToMenu();
		var view = host.Main.GetChildren().OfType<Cursor>().Single().GetNode<Sprite2D>("view");

		// Drag swaps the sprite to the drag picture with an offset of (14, -10). Arrow swaps it
		// back to the default picture.
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Drag);
		Assert.Equal("res://textures/cursor/drag_cursor.png", view.Texture.ResourcePath);
		Assert.Equal(new Vector2(14, -10), view.Position);
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType, (int)ECursorType.Arrow);
		Assert.Equal("res://textures/cursor/default_cursor.png", view.Texture.ResourcePath);
		Assert.Empty(host.Tree.Errors);
	}

	/// <summary>The main scene holds the note and the boss-key button hidden until the boss key shows them.</summary>
	private static void HideOverlays(GameHost host)
	{
		host.Main.GetNode<Node2D>("Note").Visible = false;
		host.Main.GetNode<Node2D>("BossKey").Visible = false;
	}

	[Fact]
	public void P9_OpeningGuideAdvancesOnTheGiftBoxAndClicksAndResumesFromTheProfile()
	{
		var host = BootToMenu();
		var menu = (MainMenu)HUD.Instance.Open("main_menu");
		// Waits for the opening talk to start and then to finish, so the label holds the whole
		// first line.
		host.RunUntil(() => menu.IsTalking, 5);
		host.RunUntil(() => !menu.IsTalking, 5);
		Assert.Equal("GuideTalkLine1", menu.Get("_talkText").As<RichTextLabel>().Text);
		Assert.Equal(0, GuideSystem.Instance.currentStep);

		var giftBox = host.Main.World.GetChildren().OfType<EggGiftBox>().Single();
		// Simulates a left press on the gift box through its area input handler, with Main as the
		// viewport and shape index 0. This moves the guide to step 1 and opens the guide window.
		giftBox.Call(EggGiftBox.MethodName.OnAreaInputEvent, host.Main, new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true }, 0);
		Assert.Equal(1, GuideSystem.Instance.currentStep);
		Assert.True(HUD.Instance.TryFindView("guide_window", out var guide));
		Assert.Equal("GuideWindow_Title_1", ((GuideWindow)guide).guideTitle.Text);

		host.RunUntil(() => !menu.IsTalking, 5);
		Assert.Equal("GuideTalkLine2", menu.Get("_talkText").As<RichTextLabel>().Text);
		// After the second line, a left click anywhere advances to step 2. The next click leaves
		// the step at 2, and a reboot resumes at 2 from the profile.
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
		Assert.Equal(2, GuideSystem.Instance.currentStep);
		host.RunUntil(() => !menu.IsTalking, 5);
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
		Assert.Equal(2, GuideSystem.Instance.currentStep);
		Assert.Empty(host.Tree.Errors);
		host.Close();

		using var next = BootToMenu(host.UserDir);
		Assert.Equal(2, GuideSystem.Instance.currentStep);
		Assert.Empty(next.Tree.Errors);
	}

	[Fact]
	public void P9_QuestShowsInTheMenuAndItsEventPaysTheRewardAndStartsTheNext()
	{
		using var host = BootAtGuideStep(5);
		var menu = (MainMenu)HUD.Instance.Open("main_menu");
		host.RunUntil(() => GuideSystem.Instance.currentQuest != null, 5);
		Assert.Equal("hunger_quest", GuideSystem.Instance.currentQuest.id);
		Assert.True(menu.IsGuiding);

		// Buying one food completes hunger_quest. The reward is dropped as DropCoin nodes under
		// the root whose counts sum to 20, and the next quest, ill_quest, starts.
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerBuyFood, 1);
		host.RunUntil(() => GuideSystem.Instance.currentStep == 6, 60);
		Assert.Equal(20, host.Tree.Root.GetChildren().OfType<DropCoin>().Sum(c => c.count));
		Assert.Equal("ill_quest", GuideSystem.Instance.currentQuest.id);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void P10_NamingTheHatchedPetFiltersAndSavesTheName()
	{
		// Closed by hand so a second boot can check the saved name.
		var host = BootToMenu();
		string announced = null;
		GlobalSignals.Instance.EggoNameSet += name => announced = name;
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PlayerPhaseChanged, (int)Player.PlayerPhase.Egg, (int)Player.PlayerPhase.Baby);
		Assert.True(HUD.Instance.TryFindView("set_name", out var view));
		var setName = (SetName)view;
		var edit = setName.Get("_nameEdit").As<LineEdit>();
		Assert.Equal("Eggo", edit.Text);

		// The text is cleared and then typed with surrounding spaces. EggoNameSet carries it
		// trimmed but unmasked, while the saved name has the two leading characters masked, giving
		// "**Bob".
		edit.Text = "";
		edit.InsertTextAtCaret(" 代练Bob ");
		setName.OnConfirmClicked();
		Assert.Equal("代练Bob", announced);
		Assert.Equal("**Bob", SaveSystem.Instance.CurSave.Name);
		Assert.False(HUD.Instance.IsOpen("set_name"));
		Assert.Empty(host.Tree.Errors);
		host.Close();

		using var next = BootToMenu(host.UserDir);
		Assert.Equal("**Bob", SaveSystem.Instance.CurSave.Name);
		Assert.Empty(next.Tree.Errors);
	}

	[Fact]
	public void P11_SoundSystemPlaysMusicAmbienceAndPooledAndLoopedSounds()
	{
		using var host = BootToMenu();
		// Re-enumerates SoundSystem's children on every call, so counts reflect players created or
		// freed since the last call.
		System.Collections.Generic.IEnumerable<AudioStreamPlayer2D> players() => SoundSystem.Instance.GetChildren().OfType<AudioStreamPlayer2D>();
		var bgm = players().Single(p => p.Bus == "BGM");
		Assert.Equal("res://sounds/bgm/Eggo-Room-background-track.mp3", bgm.Stream.ResourcePath);

		SoundSystem.Instance.PlayEnvSound("env/wind.wav", 10);
		var env = players().Single(p => p.Bus == "ENV");
		host.Run(2.5);
		Assert.True(env.Playing);
		SoundSystem.Instance.StopEnvSound();
		Assert.False(env.Playing);

		// PlaySound returns the player on the SFX bus. After 1.1 the clip has stopped, and
		// replaying the same sound reuses a player instead of adding one.
		var sfx = SoundSystem.Instance.PlaySound("ui/UI_Confirm.wav", 6);
		Assert.Equal("SFX", (string)sfx.Bus);
		host.Run(1.1);
		Assert.False(sfx.Playing);
		var count = players().Count();
		SoundSystem.Instance.PlaySound("ui/UI_Confirm.wav");
		Assert.Equal(count, players().Count());

		var loop = SoundSystem.Instance.PlaySound("player/Act_Eggo_Drag_02.wav", 14, true);
		// While a looped player for a path exists, asking for the same looped path returns null.
		Assert.Null(SoundSystem.Instance.PlaySound("player/Act_Eggo_Drag_02.wav", 14, true));
		host.Run(2.5);
		Assert.True(loop.Playing);
		SoundSystem.Instance.DestroyLoopAudio("player/Act_Eggo_Drag_02.wav");
		// The loop player is freed only after a frame passes, and then the same looped path can be
		// played again.
		host.Frames(1);
		Assert.False(GodotObject.IsInstanceValid(loop));
		Assert.NotNull(SoundSystem.Instance.PlaySound("player/Act_Eggo_Drag_02.wav", 14, true));
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void P12_InputSpeedsUpTheWildWalkForHalfASecondAndFinishesTheSpeedupQuest()
	{
		using var host = BootAtGuideStep(25);
		host.RunUntil(() => GuideSystem.Instance.currentQuest != null, 5);
		Assert.Equal("speedup_quest", GuideSystem.Instance.currentQuest.id);
		int speedUps = 0;
		GlobalSignals.Instance.SpeedUp += () => speedUps++;

		// Any key press raises SpeedUp once and sets Speed to 2. Outside a wild walk it leaves
		// Engine.TimeScale at 1, and completing speedup_quest drops Speed back to 1.
		host.Tree.PushInput(new InputEventKey { Keycode = Key.A, Pressed = true });
		Assert.Equal(1, speedUps);
		Assert.Equal(2, SpeedUpViaInput.Instance.Speed);
		Assert.Equal(1, Engine.TimeScale);
		host.RunUntil(() => GuideSystem.Instance.currentStep == 26, 60);
		Assert.Equal(1, SpeedUpViaInput.Instance.Speed);

		Player.Instance.IsInWild = true;
		Player.Instance.SetState(Player.PlayerState.Walk);
		// During a wild walk, a right press doubles Engine.TimeScale. After 0.6 it must be back to
		// 1, which covers the half-second boost.
		host.Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true });
		Assert.Equal(2, Engine.TimeScale);
		host.Run(0.6);
		Assert.Equal(1, Engine.TimeScale);
		Assert.Empty(host.Tree.Errors);
	}

	/// <summary>A player who has come as far as the given guide step starts the game again.</summary>
	private static GameHost BootAtGuideStep(int step)
	{
		var host = GameHost.Boot();
		// The step is written to the profile, and Close must persist it because the new boot on
		// the same folder reads it back.
		SaveSystem.Instance.CurProfile.step = step;
		host.Close();
		return BootToMenu(host.UserDir);
	}
}
