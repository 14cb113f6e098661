/*
 * Each test boots the game to its menu, drives a window by calling its handler methods directly,
 * and then checks the save system, locale or HUD. Every test ends by asserting that the scene tree
 * recorded no errors.
 */
using System.IO;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.UI;
using Xunit;

namespace Game.Tests;

/// <summary>Rules, branches and refusals the program jobs rest on.</summary>
public class ProgramRulesTests
{
	[Fact]
	public void P3_SaveWindowRefusesLoadingBeforeTheGuideStepAndUnlockingWithoutMoney()
	{
		using var host = ProgramTests.BootToMenu();
		var tips = new System.Collections.Generic.List<string>();
		// Tip keys are collected in order, so tips.Last() is the message raised by the most recent
		// handler call.
		GlobalSignals.Instance.ShowTextTips += tips.Add;
		var first = SaveSystem.Instance.CurSave;
		SaveSystem.Instance.CreateNewSave();
		var window = (SaveWindow)HUD.Instance.Open("save_window");
		host.Frames(1);

		// Cell 0 is selected while the new save is current. The test expects the load to be
		// refused, so CurSave must not go back to the first save.
		window.Call(SaveWindow.MethodName.OnCellClick, 0, true);
		window.Call(SaveWindow.MethodName.OnBtnLoadSaveClick);
		Assert.NotSame(first, SaveSystem.Instance.CurSave);
		Assert.Equal("PriorityFinishGuideTips", tips.Last());

		// The test expects 499 to fall short of the unlock cost. The refused unlock should leave
		// the count at 5 and the money at 499.
		SaveSystem.Instance.Money = 499;
		window.Call(SaveWindow.MethodName.OnCellClick, 5, false);
		Assert.Equal(5, SaveSystem.Instance.CurProfile.UnlockedSaveCount);
		Assert.Equal(499, SaveSystem.Instance.Money);
		Assert.Equal("NotEnoughMoneyTips", tips.Last());
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void P3_DeletingTheCurrentFirstSaveLoadsTheOneAfterIt()
	{
		using var host = ProgramTests.BootToMenu();
		SaveSystem.Instance.CreateNewSave();
		var second = SaveSystem.Instance.CurSave;
		// The first save is made current, so deleting it should move CurSave to the save created
		// just before.
		SaveSystem.Instance.SwitchSave(0);
		var window = (SaveWindow)HUD.Instance.Open("save_window");
		host.Frames(1);

		window.Call(SaveWindow.MethodName.OnCellClick, 0, true);
		window.Call(SaveWindow.MethodName.OnBtnDeleteClick);
		window.Call(SaveWindow.MethodName.OnBtnConfirmOKClick);
		Assert.Same(second, SaveSystem.Instance.CurSave);
		// Running on after the delete lets later errors reach Tree.Errors.
		host.Run(11);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void P2_AMissingSaveFileDropsItsEntryAndTheOtherSavesKeepTheirFiles()
	{
		// No using here, because the host is closed early and its UserDir is booted again.
		var host = ProgramTests.BootToMenu();
		SaveSystem.Instance.CreateNewSave();
		SaveSystem.Instance.CreateNewSave();
		SaveSystem.Instance.CurSave.Name = "Third";
		host.Close();
		var saves = Path.Combine(host.UserDir, "saves/1.0");
		File.Delete(Path.Combine(saves, "save_0"));

		using (var next = ProgramTests.BootToMenu(host.UserDir))
		{
			Assert.Equal("Third", SaveSystem.Instance.CurSave.Name);
			// Only the entry for the deleted save_0 is dropped, and ids 1 and 2 keep their
			// numbering.
			Assert.Equal(new[] { 1, 2 }, SaveSystem.Instance.CurProfile.SaveInfos.Select(i => i.SaveNameId));
			next.Run(11);
			Assert.False(File.Exists(Path.Combine(saves, "save_0")));
			Assert.Empty(next.Tree.Errors);
		}

		foreach (var file in Directory.GetFiles(saves, "save_*"))   // none left: a new save starts
			File.Delete(file);
		using var last = ProgramTests.BootToMenu(host.UserDir);
		// With no save files left, the boot starts exactly one new save.
		Assert.Single(SaveSystem.Instance.CurProfile.SaveInfos);
		last.Run(11);
		Assert.Empty(last.Tree.Errors);
	}

	[Fact]
	public void P4_KoreanSetsTheLocaleAndItsFontTheme()
	{
		using var host = ProgramTests.BootToMenu();
		var settings = (SettingsWindow)HUD.Instance.Open("settings_window");
		host.Frames(1);

		// Selecting index 4 is expected to switch both the locale and the root theme.
		settings.LanguageSelect.Value = 4;
		Assert.Equal("ko", TranslationServer.GetLocale());
		Assert.Equal("res://themes/theme_ko.tres", host.Tree.Root.Theme.ResourcePath);
		Assert.Empty(host.Tree.Errors);
	}

	[Fact]
	public void P5_HideAllClosesEveryOpenWindow()
	{
		using var host = ProgramTests.BootToMenu();
		// With HideAll chosen, HideGame should close every open window and not just the top one.
		SaveSystem.Instance.CurProfile.BossKeyType = HUD.BossKeyType.HideAll;
		HUD.Instance.Open("save_window");
		HUD.Instance.Open("settings_window");
		host.Frames(1);
		Assert.True(HUD.Instance.IsOpen("save_window"));

		HUD.Instance.HideGame();
		Assert.False(HUD.Instance.IsOpen("settings_window"));
		Assert.False(HUD.Instance.IsOpen("save_window"));
		Assert.Empty(host.Tree.Errors);
	}
}
