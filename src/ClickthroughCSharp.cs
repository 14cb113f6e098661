using Godot;
using System;
using System.Runtime.InteropServices;

public partial class ClickthroughCSharp : Node
{
    // Windows-specific constants
    private const int GwlExStyle = -20;
    private const uint WsExLayered = 0x00080000; // WS_EX_LAYERED
    private const uint WsExTransparent = 0x00000020; // WS_EX_TRANSPARENT

    // Window handle
    private IntPtr _hWnd;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, uint dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);


    public override void _Ready()
    {
        // SetClickthrough uses this handle, so it needs _Ready to have run first.
        this._hWnd = (IntPtr)DisplayServer.WindowGetNativeHandle(DisplayServer.HandleType.WindowHandle, this.GetWindow().GetWindowId());
        // The current extended style is read and merged, so other extended bits are kept
        // here and on every later call.
        SetWindowLong(this._hWnd, GwlExStyle, (uint)GetWindowLong(this._hWnd, GwlExStyle) | WsExLayered);
        SetClickthrough(true);
    }

    // Change click-through status
    public void SetClickthrough(bool clickthrough)
    {
        uint currentStyle = (uint)GetWindowLong(this._hWnd, GwlExStyle);
        if (clickthrough)
        {
            // Layered plus transparent lets mouse input fall through to windows underneath.
            SetWindowLong(this._hWnd, GwlExStyle, currentStyle | WsExLayered | WsExTransparent);
        }
        else
        {
            SetWindowLong(this._hWnd, GwlExStyle, (currentStyle | WsExLayered) & ~WsExTransparent);
        }

    }
}
