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
		using var host = GameHost.Boot();
		GlobalSignals.Instance.GameLoaded += () => gameLoaded = true;
		host.RunUntil(() => HUD.Instance.IsOpen("main_menu"), 10);

		Assert.True(gameLoaded);
		Assert.True(host.Main.IsNodeReady());
		Assert.NotNull(host.Main.World);
		Assert.Same(host.Main.World, host.Tree.Root.GetNodeOrNull("Main/World"));
		Assert.NotNull(Lobby.Instance);
		Assert.True(HUD.Instance.IsOpen("main_menu"));
		Assert.False(HUD.Instance.IsOpen("loading_window"));
		Assert.True(File.Exists(Path.Combine(host.UserDir, "saves/1.0/profile")));
		Assert.True(File.Exists(Path.Combine(host.UserDir, "saves/1.0/save_" + SaveSystem.Instance.CurProfile.SaveInfos[0].SaveNameId)));
		Assert.Empty(host.Tree.Errors);
	}
}
