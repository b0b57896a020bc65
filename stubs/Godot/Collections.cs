// Stand-in for the Godot 4 C# API's typed collections Godot.Collections.Array<T> and
// Godot.Collections.Dictionary<TKey, TValue> (ordered, exportable); plain managed lists here.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections
{
	public sealed class Array<T> : IList<T>, IReadOnlyList<T>
	{
		private readonly List<T> _items;

		public Array() { _items = new List<T>(); }
		public Array(IEnumerable<T> collection) { _items = new List<T>(collection); }

		public T this[int index] { get => _items[index]; set => _items[index] = value; }
		public int Count => _items.Count;
		public bool IsReadOnly => false;

		public void Add(T item) => _items.Add(item);
		public void Insert(int index, T item) => _items.Insert(index, item);
		public bool Remove(T item) => _items.Remove(item);
		public void RemoveAt(int index) => _items.RemoveAt(index);
		public void Clear() => _items.Clear();
		public bool Contains(T item) => _items.Contains(item);
		public int IndexOf(T item) => _items.IndexOf(item);
		public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

		public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class Dictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>
	{
		private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items;

		public Dictionary() { _items = new System.Collections.Generic.Dictionary<TKey, TValue>(); }
		public Dictionary(IDictionary<TKey, TValue> dictionary) { _items = new System.Collections.Generic.Dictionary<TKey, TValue>(dictionary); }

		public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
		public int Count => _items.Count;
		public bool IsReadOnly => false;
		public ICollection<TKey> Keys => _items.Keys;
		public ICollection<TValue> Values => _items.Values;
		IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => _items.Keys;
		IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => _items.Values;

		public void Add(TKey key, TValue value) => _items.Add(key, value);
		public bool ContainsKey(TKey key) => _items.ContainsKey(key);
		public bool Remove(TKey key) => _items.Remove(key);
		public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
		public void Clear() => _items.Clear();

		void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) => _items.Add(item.Key, item.Value);
		bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_items).Contains(item);
		void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)_items).CopyTo(array, arrayIndex);
		bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_items).Remove(item);

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
