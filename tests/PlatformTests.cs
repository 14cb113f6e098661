/*
 * Checks platform helpers against the real window: the computed safe area, and the click-through
 * node's effect on the native extended window style.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using SELVILOR.Misc;
using Xunit;

namespace Game.Tests;

public class PlatformTests
{
	private const int GwlExStyle = -20;

	/// <summary>
	/// GetWindowLong with GwlExStyle reads the window's extended style bits directly from Win32.
	/// </summary>
	[DllImport("user32.dll")]
	private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

	[Fact]
	public void S2_SafeAreaIsTheScreenLessTheTaskbar()
	{
		var area = ScreenUtils.GetSafeArea();

		Assert.Equal((0, 0, 1920, 1032), (area.Left, area.Top, area.Right, area.Bottom));
	}

	[Fact]
	public void S2_ClickthroughSetsAndClearsTheTransparentStyle()
	{
		using var host = GameHost.Boot();
		var clickthrough = new ClickthroughCSharp();
		host.Tree.Root.AddChild(clickthrough);
		var handle = (IntPtr)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle, clickthrough.GetWindow().GetWindowId());

		// The style is read right after the node joins the tree, so click-through must already be
		// on.
		Assert.Equal(0x80020, GetWindowLong(handle, GwlExStyle));
		clickthrough.SetClickthrough(false);
		Assert.Equal(0x80000, GetWindowLong(handle, GwlExStyle));
	}
}
