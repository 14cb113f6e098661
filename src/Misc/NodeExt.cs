/*
 * Extension methods for removing, counting and iterating a Godot node's direct children. Removal
 * goes through QueueFree, so removed children stay in the tree until the engine frees them at the
 * end of the frame. Until then, CountChildren and IterateChildren still see them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace SELVILOR.Misc;

public static class NodeExt
{
    public static void RemoveAllChildren(this Node node)
    {
        foreach (var child in node.GetChildren())
        {
            child.QueueFree();
        }
    }
    
    /// <summary>
    /// 移除满足指定条件 [predicate] 的子节点
    /// </summary>
    public static void RemoveChildren(this Node node, Func<Node, bool>? predicate)
    {
        foreach (var child in node.GetChildren())
        {
            // A null predicate removes nothing, because the null-conditional yields null, which is
            // not equal to true.
            if (predicate?.Invoke(child) == true)
            {
                child.QueueFree();
            }
        }
    }
    
    /// <summary>
    /// 计算类型为 [T] 的子节点数量
    /// </summary>
    public static int CountChildren<T>(this Node node) where T : Node
    {
        return node.IterateChildren<T>().Count();
    }

    /// <summary>
    /// 遍历类型为 [T] 的子节点
    /// </summary>
    public static IEnumerable<T> IterateChildren<T>(this Node node) where T: Node
    {
        // GetChildOrNull<T> returns null for children of another type, and those are skipped.
        // GetChildCount is re-read at each step of this lazy iteration.
        for (var i = 0; i < node.GetChildCount(); i++)
        {
            var child = node.GetChildOrNull<T>(i);
            if (child != null)
            {
                yield return child;
            }
        }
    }
    
    /// <summary>
    /// 遍历类型为 [T] 满足指定条件 [predicate] 的子节点
    /// </summary>
    public static IEnumerable<T> IterateChildren<T>(this Node node, Func<T, bool>? predicate) where T: Node
    {
        for (var i = 0; i < node.GetChildCount(); i++)
        {
            var child = node.GetChildOrNull<T>(i);
            // As in RemoveChildren, a null predicate yields no children.
            if (child != null && predicate?.Invoke(child) == true)
            {
                yield return child;
            }
        }
    }
}
