// Part of the engine stand-in: Godot's Array and Dictionary, backed by .NET lists and dictionaries.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

internal interface IGenericGodotArray
{
	Array UnderlyingArray { get; }
}

internal interface IGenericGodotDictionary
{
	Dictionary UnderlyingDictionary { get; }
}

public sealed class Array : IList<Variant>, IReadOnlyList<Variant>
{
	internal readonly List<Variant> Items;

	public Array()
	{
		Items = new List<Variant>();
	}

	public Array(GodotObject[] array)
	{
		Items = array.Select(o => new Variant(o)).ToList();
	}

	public Variant this[int index]
	{
		get => Items[index];
		set => Items[index] = value;
	}

	public int Count => Items.Count;
	public bool IsReadOnly => false;
	public void Add(Variant item) => Items.Add(item);
	public void Clear() => Items.Clear();
	public bool Contains(Variant item) => Items.Contains(item);
	public void CopyTo(Variant[] array, int arrayIndex) => Items.CopyTo(array, arrayIndex);
	public int IndexOf(Variant item) => Items.IndexOf(item);
	public void Insert(int index, Variant item) => Items.Insert(index, item);
	public bool Remove(Variant item) => Items.Remove(item);
	public void RemoveAt(int index) => Items.RemoveAt(index);
	public IEnumerator<Variant> GetEnumerator() => Items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	public override string ToString() => "[" + string.Join(", ", Items) + "]";
}

public sealed class Array<T> : IList<T>, IReadOnlyList<T>, IGenericGodotArray
{
	private readonly Array _underlying;

	public Array()
	{
		_underlying = new Array();
	}

	public Array(IEnumerable<T> collection) : this()
	{
		foreach (var item in collection)
			Add(item);
	}

	Array IGenericGodotArray.UnderlyingArray => _underlying;

	public T this[int index]
	{
		get => _underlying[index].As<T>();
		set => _underlying[index] = Variant.From(value);
	}

	public int Count => _underlying.Count;
	public bool IsReadOnly => false;
	public void Add(T item) => _underlying.Add(Variant.From(item));
	public void Clear() => _underlying.Clear();
	public bool Contains(T item) => _underlying.Contains(Variant.From(item));
	public void CopyTo(T[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);
	public int IndexOf(T item) => _underlying.IndexOf(Variant.From(item));
	public void Insert(int index, T item) => _underlying.Insert(index, Variant.From(item));
	public bool Remove(T item) => _underlying.Remove(Variant.From(item));
	public void RemoveAt(int index) => _underlying.RemoveAt(index);

	public IEnumerator<T> GetEnumerator()
	{
		for (int i = 0; i < _underlying.Count; i++)
			yield return this[i];
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	public override string ToString() => _underlying.ToString();
}

public sealed class Dictionary : IDictionary<Variant, Variant>
{
	internal readonly System.Collections.Generic.Dictionary<Variant, Variant> Items = new();

	public Variant this[Variant key]
	{
		get => Items[key];
		set => Items[key] = value;
	}

	public ICollection<Variant> Keys => Items.Keys;
	public ICollection<Variant> Values => Items.Values;
	public int Count => Items.Count;
	public bool IsReadOnly => false;
	public void Add(Variant key, Variant value) => Items.Add(key, value);
	public void Add(KeyValuePair<Variant, Variant> item) => Items.Add(item.Key, item.Value);
	public void Clear() => Items.Clear();
	public bool Contains(KeyValuePair<Variant, Variant> item) => Items.Contains(item);
	public bool ContainsKey(Variant key) => Items.ContainsKey(key);
	public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)Items).CopyTo(array, arrayIndex);
	public bool Remove(Variant key) => Items.Remove(key);
	/// <summary>
	/// Removes the key whatever its value, while Godot's Dictionary removes the pair only when the
	/// stored value also equals the given one.
	/// </summary>
	public bool Remove(KeyValuePair<Variant, Variant> item) => Items.Remove(item.Key);
	public bool TryGetValue(Variant key, out Variant value) => Items.TryGetValue(key, out value);
	public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => Items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	public override string ToString() => "{ " + string.Join(", ", Items.Select(p => $"{p.Key}: {p.Value}")) + " }";
}

public sealed class Dictionary<TKey, TValue> : IDictionary<TKey, TValue>, IGenericGodotDictionary
{
	private readonly Dictionary _underlying;

	public Dictionary()
	{
		_underlying = new Dictionary();
	}

	Dictionary IGenericGodotDictionary.UnderlyingDictionary => _underlying;

	public TValue this[TKey key]
	{
		get => _underlying[Variant.From(key)].As<TValue>();
		set => _underlying[Variant.From(key)] = Variant.From(value);
	}

	public ICollection<TKey> Keys => _underlying.Keys.Select(k => k.As<TKey>()).ToList();
	public ICollection<TValue> Values => _underlying.Values.Select(v => v.As<TValue>()).ToList();
	public int Count => _underlying.Count;
	public bool IsReadOnly => false;
	public void Add(TKey key, TValue value) => _underlying.Add(Variant.From(key), Variant.From(value));
	public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
	public void Clear() => _underlying.Clear();
	public bool Contains(KeyValuePair<TKey, TValue> item) => TryGetValue(item.Key, out var v) && Equals(v, item.Value);
	public bool ContainsKey(TKey key) => _underlying.ContainsKey(Variant.From(key));
	public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => this.ToList().CopyTo(array, arrayIndex);
	public bool Remove(TKey key) => _underlying.Remove(Variant.From(key));
	/// <summary>
	/// Also removes by key alone, since it calls Remove(TKey), unlike Godot's typed Dictionary,
	/// which checks the value first.
	/// </summary>
	public bool Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);

	public bool TryGetValue(TKey key, out TValue value)
	{
		if (_underlying.TryGetValue(Variant.From(key), out var v))
		{
			value = v.As<TValue>();
			return true;
		}
		value = default;
		return false;
	}

	public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
	{
		foreach (var pair in _underlying)
			yield return new KeyValuePair<TKey, TValue>(pair.Key.As<TKey>(), pair.Value.As<TValue>());
	}

	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	public override string ToString() => _underlying.ToString();
}
