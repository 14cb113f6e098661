using Godot;
using System;
using System.IO;

namespace SELVILOR.Core;

public partial class SingleInstanceGuard : Node
{
    // --- 成员变量 ---
    private FileStream? _lockFileStream; // 使用 nullable 类型 FileStream?
    // ---

    // --- 获取锁的文件路径 ---
    private const string LockFilePath = "user://game.lock"; // 或者 user:// 目录下的其他文件
    // ---

    // --- 生命周期方法 ---
    // 处理程序通知
    public override void _Notification(int what)
    {
        if (what == NotificationWMCloseRequest || what == NotificationCrash)
        {
             // 确保在窗口关闭或崩溃时释放锁
            ReleaseFileLock();
        }
    }

    public override void _Ready()
    {
        // 尝试获取文件锁
        if (!AcquireFileLock())
        {
            GD.PrintErr("Another instance of the game is already running.");
            // 如果获取锁失败，通常应该退出游戏
            GetTree().Quit();
        }
        else
        {
             GD.Print("Game instance lock acquired successfully.");
        }
    }
    // ---

    // --- 获取/释放文件锁的辅助方法 ---
    /// <summary>
    /// 尝试获取排他文件锁
    /// </summary>
    /// <returns>如果成功获取文件锁，则为 true，否则为 false</returns>
    private bool AcquireFileLock()
    {
        try
        {
            // 确保用户目录存在
            DirAccess.MakeDirRecursiveAbsolute("user://");

            // 尝试以独占模式打开或创建锁文件
            // FileMode.OpenOrCreate 会打开文件如果存在，否则创建新文件
            // FileAccess.Write 允许写入
            // FileShare.None 确保文件不能被其他进程打开（无论读写）
            _lockFileStream = new FileStream(ProjectSettings.GlobalizePath(LockFilePath), FileMode.OpenOrCreate, System.IO.FileAccess.Write, FileShare.None);

            // 锁定文件并写入进程ID
            _lockFileStream.Lock(0, 0);
            // leaveOpen keeps the stream, and with it the lock, alive after the writer is disposed
            // at the end of this method.
            using var writer = new StreamWriter(_lockFileStream, leaveOpen: true); // leaveOpen: true 很重要，防止关闭流
            // Writes the process ID as text; disposing the writer flushes it into the file.
            writer.Write(OS.GetProcessId());

            return true;
        }
        catch (IOException ex)
        {
            // 文件锁获取失败通常发生在文件已被锁定
            GD.Print("Failed to acquire lock (IOException, likely already locked): ", ex.Message);
            // Clears the field so ReleaseFileLock does not unlock or dispose a stream that never
            // held the lock.
            _lockFileStream?.Dispose(); // 确保句柄被释放
            _lockFileStream = null;
            return false;
        }
        catch (System.Exception ex)
        {
            // 捕获其他可能的异常
            GD.PrintErr("Unexpected error acquiring file lock: " + ex.Message);
            _lockFileStream?.Dispose();
            _lockFileStream = null;
            return false;
        }
    }

    /// <summary>
    /// 释放文件锁
    /// </summary>
    private void ReleaseFileLock()
    {
        try
        {
            // A null field means no stream is held, because it was never acquired or was already
            // released, so there is nothing to unlock.
            if (_lockFileStream != null)
            {
                // 解锁文件（可选，文件流关闭时通常也会解锁，但显式解锁更安全）
                _lockFileStream.Unlock(0, 0);                

                // 关闭文件流
                _lockFileStream.Dispose();
                _lockFileStream = null; // 清除引用
            }

            // 尝试删除锁定文件
            if (Godot.FileAccess.FileExists(LockFilePath))
            {
                DirAccess.RemoveAbsolute(LockFilePath);
            }
        }
        catch (System.Exception ex)
        {
            GD.PrintErr("Error releasing file lock: " + ex.Message);
        }
    }
}
