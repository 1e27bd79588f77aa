// Stand-in for the Godot engine: objects, signals, names and variants.
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// Keeps signal connections in a list matched by name and removes one-shot entries as they fire.
/// Properties without a C# field or property of that name go to a name-keyed store. Free only sets
/// a flag, which IsInstanceValid reads and which EmitSignal uses to skip freed targets.
/// </summary>
public class GodotObject
{
	[Flags]
	public enum ConnectFlags { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }

	private readonly List<(StringName Signal, Callable Callable, uint Flags)> connections = new();
	private readonly System.Collections.Generic.Dictionary<string, Variant> storedProperties = new();
	private bool freed;

	/// <summary>
	/// This stub accepts the same callable twice and adds a second entry, unlike Godot, which
	/// reports an error for a duplicate connection.
	/// </summary>
	public void Connect(StringName signal, Callable callable, uint flags = 0)
	{
		connections.Add((signal, callable, flags));
	}

	/// <summary>
	/// The arguments are ignored and each callable runs with none, unlike Godot, which passes them
	/// on. Deferred connections also run at once here instead of at idle time.
	/// </summary>
	public void EmitSignal(StringName signal, params Variant[] args)
	{
		foreach (var connection in connections.ToArray())
		{
			if (connection.Signal != signal)
			{
				continue;
			}
			if ((connection.Flags & (uint)ConnectFlags.OneShot) != 0)
			{
				connections.Remove(connection);
			}
			if (connection.Callable.Target is not GodotObject target || IsInstanceValid(target))
			{
				connection.Callable.Call();
			}
		}
	}

	// A C# member of that name, or else a property that a GDScript script would declare.
	public Variant Get(StringName property)
	{
		var type = GetType();
		if (type.GetField(property) is { } field)
		{
			return Variant.From(field.GetValue(this));
		}
		if (type.GetProperty(property) is { } member)
		{
			return Variant.From(member.GetValue(this));
		}
		return storedProperties.TryGetValue(property, out var value) ? value : default;
	}

	public void Set(StringName property, Variant value)
	{
		var type = GetType();
		if (type.GetField(property) is { } field)
		{
			field.SetValue(this, value.Obj);
		}
		else if (type.GetProperty(property) is { } member)
		{
			member.SetValue(this, value.Obj);
		}
		else
		{
			storedProperties[property] = value;
		}
	}

	public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.freed;

	public virtual void Free()
	{
		freed = true;
	}
}

public class Resource : GodotObject { }

public sealed class StringName : IEquatable<StringName>
{
	private readonly string name;

	public StringName(string name)
	{
		this.name = name ?? "";
	}

	public static implicit operator StringName(string from) => new(from);
	public static implicit operator string(StringName from) => from?.name;
	public static bool operator ==(StringName left, StringName right) => left?.name == right?.name;
	public static bool operator !=(StringName left, StringName right) => !(left == right);
	public bool Equals(StringName other) => this == other;
	public override bool Equals(object obj) => obj is StringName other && Equals(other);
	public override int GetHashCode() => name.GetHashCode();
	public override string ToString() => name;
}

public readonly struct Callable
{
	private readonly Action action;

	private Callable(Action action)
	{
		this.action = action;
	}

	public object Target => action.Target;

	public static Callable From(Action action) => new(action);

	public void Call() => action();
}

public readonly struct Variant : IEquatable<Variant>
{
	public object Obj { get; }

	private Variant(object obj)
	{
		Obj = obj;
	}

	public static Variant From<T>(T from) => new(from);
	public static implicit operator Variant(string from) => new(from);
	public static implicit operator Variant(float from) => new(from);
	public static implicit operator Variant(Collections.Dictionary from) => new(from);

	public T As<T>() => Obj is T value ? value : Obj == null ? default : (T)Convert.ChangeType(Obj, typeof(T));
	public int AsInt32() => Convert.ToInt32(Obj);
	public string AsString() => Obj?.ToString() ?? "";
	public Collections.Dictionary AsGodotDictionary() => (Collections.Dictionary)Obj;
	public Collections.Dictionary<TKey, TValue> AsGodotDictionary<TKey, TValue>() => new(AsGodotDictionary());

	public bool Equals(Variant other) => Equals(Obj, other.Obj);
	public override bool Equals(object obj) => obj is Variant other && Equals(other);
	public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
	public override string ToString() => AsString();
}

public static class GD
{
	public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
	public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
}

public static class Engine
{
	internal static ulong PhysicsFrames, ProcessFrames;
	internal static bool InPhysicsFrame;

	public static bool IsEditorHint() => false;
	public static ulong GetPhysicsFrames() => PhysicsFrames;
	public static ulong GetProcessFrames() => ProcessFrames;
	public static bool IsInPhysicsFrame() => InPhysicsFrame;
}

public class RandomNumberGenerator : GodotObject
{
	public uint Randi() => (uint)Random.Shared.NextInt64(1L << 32);
}
