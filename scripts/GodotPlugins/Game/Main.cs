/*
 * Start-up routine the engine calls through a native export to bring up the game's managed side
 * and report success.
 */
using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotPlugins.Game
{
    internal static partial class Main
    {
        [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
        private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks,
            IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                // Native imports of the Godot API assembly resolve through the engine's already
                // loaded library handle.
                DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

                var coreApiAssembly = typeof(global::Godot.GodotObject).Assembly;

                NativeLibrary.SetDllImportResolver(coreApiAssembly, dllImportResolver);

                // The native function table has to be set before callbacks are created or scripts
                // are registered, as both call into the engine.
                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                ManagedCallbacks.Create(outManagedCallbacks);

                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

                return godot_bool.True;
            }
            catch (Exception e)
            {
                // An exception can't leave an unmanaged entry point, so it is printed and reported
                // as False.
                Console.Error.WriteLine(e);
                return godot_bool.False;
            }
        }
    }
}
