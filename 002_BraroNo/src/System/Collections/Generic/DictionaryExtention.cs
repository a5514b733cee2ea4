/*
 * Extension methods that look up a key and, on a miss, add a value from a new instance, a given
 * default or a factory, then return it; an existing value is returned unchanged.
 */
using System;

namespace System.Collections.Generic
{
	public static class DictionaryExtention
	{
		/// <summary>
		///     获取或创建指定值的快速方法
		/// </summary>
		public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
			where TValue : new()
		{
			TValue val;
			if (!dict.TryGetValue(key, out val))
			{
				val = new TValue();
				dict.Add(key, val);
			}

			return val;
		}

		/// <summary>
		///     获取或创建指定值的快速方法
		/// </summary>
		public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue def)
		{
			TValue val;
			if (!dict.TryGetValue(key, out val))
			{
				val = def;
				// The default itself is stored; for reference types the dictionary and caller
				// share one object.
				dict.Add(key, def);
			}

			return val;
		}

		/// <summary>
		///     获取或创建指定值的快速方法
		/// </summary>
		public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key,
			Func<TValue> func)
		{
			TValue val;
			if (!dict.TryGetValue(key, out val))
			{
				// The factory runs only on a miss.
				val = func();
				dict.Add(key, val);
			}

			return val;
		}
	}
}
