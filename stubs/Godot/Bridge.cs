// Stand-in for the Godot engine: its side of the start-up call in GodotPlugins/Game/Main.cs.
// There is no native engine here, so there is no function table to take or fill.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot
{
	public class GodotDllImportResolver
	{
		private readonly IntPtr godotDllHandle;

		public GodotDllImportResolver(IntPtr godotDllHandle)
		{
			this.godotDllHandle = godotDllHandle;
		}

		public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) =>
			libraryName == "__Internal" ? godotDllHandle : IntPtr.Zero;
	}
}

namespace Godot.NativeInterop
{
	public enum godot_bool : byte { False, True }

	public static class NativeFuncs
	{
		public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
	}
}

namespace Godot.Bridge
{
	public static class ManagedCallbacks
	{
		public static void Create(IntPtr outManagedCallbacks) { }
	}

	public static class ScriptManagerBridge
	{
		public static readonly List<Type> ScriptTypes = new();

		// The script classes: the assembly's GodotObject types outside the engine's namespaces.
		public static void LookupScriptsInAssembly(Assembly assembly)
		{
			ScriptTypes.AddRange(assembly.GetTypes().Where(type =>
				type.IsSubclassOf(typeof(GodotObject)) && type.Namespace?.StartsWith("Godot") != true));
		}
	}
}
