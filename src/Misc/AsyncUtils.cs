/*
 * Provides awaitable helpers for Godot. One helper resumes after the next process frame. The other
 * starts a threaded resource load and polls its status once per frame until the resource is loaded
 * or the load fails, then returns the resource paired with an Error.
 */
using System.Threading.Tasks;
using Godot;

namespace SELVILOR.Misc;

public class AsyncUtils
{
    public static async Task AwaitOneFrame(Node n)
    {
        await n.ToSignal(n.GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    public static async Task<(T, Error error)> AsyncLoadResource<T>(Node n, string path) where T : Resource
    {
        var tsc = new TaskCompletionSource<(T, Error)>(); // 创建 TaskCompletionSource
        T output = null;
        var error = ResourceLoader.LoadThreadedRequest(path); // 开始异步加载资源
        // If the threaded request is refused, the result is (null, error) and no polling happens.
        if (error != Error.Ok)
        {
            tsc.SetResult((null, error)); // 发生错误时，设置任务结果
            return await tsc.Task;
        }

        while (true)
        {
            var status = ResourceLoader.LoadThreadedGetStatus(path, null); // 检查加载状态
            if (status == ResourceLoader.ThreadLoadStatus.Loaded)
            {
                // If the loaded resource is not a T, the cast yields null while error stays Ok.
                output = ResourceLoader.LoadThreadedGet(path) as T; // 加载完成，返回加载的资源
                break;
            }
            if (status == ResourceLoader.ThreadLoadStatus.Failed)
            {
                error = Error.Failed; // 加载失败
                break;
            }
            // 在加载等待中可以继续进行单帧操作
            await AwaitOneFrame(n);
        }
        tsc.SetResult((output, error));
        return await tsc.Task; // 返回加载完成的资源对象
    }
}
