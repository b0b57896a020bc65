// Stand-in for the Godot 4 C# API's typed collections Godot.Collections.Array<T> and
// Godot.Collections.Dictionary<TKey, TValue> (ordered, exportable); plain managed lists here.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections
{
	public sealed class Array<T> : IEnumerable<T>
	{
		private readonly List<T> _items;

		public Array() { _items = new List<T>(); }
		public Array(IEnumerable<T> collection) { _items = new List<T>(collection); }

		public T this[int index] { get => _items[index]; set => _items[index] = value; }
		public int Count => _items.Count;

		public void Add(T item) => _items.Add(item);
		public void Insert(int index, T item) => _items.Insert(index, item);
		public bool Remove(T item) => _items.Remove(item);
		public void RemoveAt(int index) => _items.RemoveAt(index);

		public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class Dictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
	{
		/// <summary>
		/// Godot's Dictionary enumerates in insertion order, while the
		/// System.Collections.Generic.Dictionary backing this stub promises no order.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items;

		public Dictionary() { _items = new System.Collections.Generic.Dictionary<TKey, TValue>(); }

		public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
		public int Count => _items.Count;

		public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
