/*
 * Queries the Windows taskbar through shell32 and user32 P/Invoke and turns the result into a
 * TaskbarInfo and a screen rectangle that excludes the bar. GetSafeArea calls GetTaskbarInfo, then
 * cuts the bar's thickness off the side it reports. It works in primary-screen pixels from
 * GetSystemMetrics.
 */
using System;
using System.Runtime.InteropServices;
using Godot;

namespace SELVILOR.Misc;

/// <summary>
/// 任务栏工具类，用于获取和计算任务栏相关信息，包括尺寸、位置等
/// </summary>
public class ScreenUtils
{
    // 发送应用栏消息的Windows API（Shell32.dll）
    [DllImport("shell32.dll")]
    private static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);
    
    // 按类名和窗口名查找窗口句柄
    [DllImport("user32.dll")]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
    
    // 获取窗口矩形区域
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    
    // 获取系统度量信息
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);
    
    // APP_BAR消息常量
    private const int ABM_GETTASKBARPOS = 0x00000005;
    
    // Windows API结构体定义
    public struct APPBARDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public RECT rc;
        public IntPtr lParam;
    }

    // 矩形区域结构体
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // 任务栏位置枚举
    public enum TaskbarPosition
    {
        Unknown = -1,
        Bottom = 0,
        Top = 1,
        Left = 2,
        Right = 3
    }

    // 任务栏信息类
    public class TaskbarInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public TaskbarPosition Position { get; set; }
        public bool IsVisible { get; set; } = true;
        public RECT Bounds { get; set; }
    }
    
    // 系统度量索引
    private const int SM_CXSCREEN = 0;  // 屏幕宽度
    private const int SM_CYSCREEN = 1;  // 屏幕高度
    
    /// <summary>
    /// 获取任务栏完整信息（包括尺寸、位置、边界等）
    /// </summary>
    public static TaskbarInfo GetTaskbarInfo()
    {
        var info = new TaskbarInfo();
        
        try
        {
            // 调用 Windows API 获取任务栏信息
            var apbarData = new APPBARDATA();
            // cbSize must hold the struct's marshalled size before the call.
            apbarData.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            
            var result = SHAppBarMessage(ABM_GETTASKBARPOS, ref apbarData);
            
            // A zero result leaves info at its defaults: zero width and height, and Position 0,
            // which reads as Bottom.
            if (result != IntPtr.Zero)
            {
                // 解析任务栏边界
                info.Bounds = apbarData.rc;
                info.Width = apbarData.rc.Right - apbarData.rc.Left;
                // The position check that follows treats a bar spanning from y=0 to the full
                // screen height as vertical, using Left == 0 to choose Left or Right. Any other
                // bar is Top when it starts at y=0, and Bottom otherwise.
                info.Height = apbarData.rc.Bottom - apbarData.rc.Top;
                
                // 判断任务栏位置
                if (apbarData.rc.Top == 0 && apbarData.rc.Bottom == GetSystemMetrics(SM_CYSCREEN))
                {
                    // 任务栏在左侧或右侧
                    info.Position = apbarData.rc.Left == 0 ? TaskbarPosition.Left : TaskbarPosition.Right;
                }
                else
                {
                    // 任务栏在顶部或底部
                    info.Position = apbarData.rc.Top == 0 ? TaskbarPosition.Top : TaskbarPosition.Bottom;
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as a failed library load where the Windows DLLs are absent, is
            // logged here and marks the position Unknown.
            GD.PrintErr($"获取任务栏信息失败: {ex.Message}");
            info.Position = TaskbarPosition.Unknown;
        }
        
        return info;
    }
    
    
    /// <summary>
    /// 获取屏幕安全区域（排除任务栏后的区域）
    /// </summary>
    public static RECT GetSafeArea()
    {
        var taskbarInfo = GetTaskbarInfo();
        var screenWidth = GetSystemMetrics(SM_CXSCREEN);
        var screenHeight = GetSystemMetrics(SM_CYSCREEN);
        
        var safeArea = new RECT();
        
        // Only the bar's thickness is removed, from the reported side. For example, a 1920x1080
        // screen with a 40-pixel bottom bar gives 0,0 to 1920,1040. Unknown falls to the default
        // full-screen rectangle.
        switch (taskbarInfo.Position)
        {
            case TaskbarPosition.Bottom:
                safeArea = new RECT
                {
                    Left = 0,
                    Top = 0,
                    Right = screenWidth,
                    Bottom = screenHeight - taskbarInfo.Height
                };
                break;
            case TaskbarPosition.Top:
                safeArea = new RECT
                {
                    Left = 0,
                    Top = taskbarInfo.Height,
                    Right = screenWidth,
                    Bottom = screenHeight
                };
                break;
            case TaskbarPosition.Left:
                safeArea = new RECT
                {
                    Left = taskbarInfo.Width,
                    Top = 0,
                    Right = screenWidth,
                    Bottom = screenHeight
                };
                break;
            case TaskbarPosition.Right:
                safeArea = new RECT
                {
                    Left = 0,
                    Top = 0,
                    Right = screenWidth - taskbarInfo.Width,
                    Bottom = screenHeight
                };
                break;
            default:
                safeArea = new RECT { Left = 0, Top = 0, Right = screenWidth, Bottom = screenHeight };
                break;
        }
        
        return safeArea;
    }
}
