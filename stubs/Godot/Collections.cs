// Stand-in for the Godot engine: Godot's collections. A typed dictionary is a view of the same
// storage as the untyped one it wraps, as in Godot.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

public class Array<T> : List<T>
{
	public Array() { }

	public Array(IEnumerable<T> collection) : base(collection) { }

	public Array<T> Duplicate() => new(this);
}

public class Dictionary : System.Collections.Generic.Dictionary<Variant, Variant> { }

public class Dictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
{
	private readonly Dictionary storage;

	public Dictionary() : this(new Dictionary()) { }

	public Dictionary(Dictionary dictionary)
	{
		storage = dictionary;
	}

	public void Add(TKey key, TValue value) => storage.Add(Variant.From(key), Variant.From(value));

	public bool TryGetValue(TKey key, out TValue value)
	{
		bool found = storage.TryGetValue(Variant.From(key), out var stored);
		value = found ? stored.As<TValue>() : default;
		return found;
	}

	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() =>
		storage.Select(pair => new KeyValuePair<TKey, TValue>(pair.Key.As<TKey>(), pair.Value.As<TValue>())).GetEnumerator();

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
