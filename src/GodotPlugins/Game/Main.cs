/*
 * Entry point the engine calls natively to start the game's managed side: it sets the core
 * assembly's import resolver, swaps callback tables with the engine, registers this assembly's
 * scripts and returns success as a godot_bool.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Godot.Bridge;
using Godot.NativeInterop;
[assembly: IgnoresAccessChecksTo("GodotSharp")]




namespace GodotPlugins.Game;

internal static class Main
{
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks, IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
    {
        try
        {
            DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

            var coreAssembly = typeof(global::Godot.GodotObject).Assembly;
            // Registered before any native function table is set up.
            NativeLibrary.SetDllImportResolver(coreAssembly, dllImportResolver);

            // Godot API
            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);
            ManagedCallbacks.Create(outManagedCallbacks);

            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

            return godot_bool.True;
        }
        catch (Exception e)
        {
            // Exceptions cannot cross the unmanaged boundary, so they are printed and reported as
            // False.
            Console.Error.WriteLine(e);
            return godot_bool.False;
        }
    }
}
