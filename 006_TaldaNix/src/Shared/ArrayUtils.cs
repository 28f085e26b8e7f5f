/*
 * Grows and shrinks arrays by one element at a time and compares object arrays element by element.
 * Every add or remove allocates a new array and assigns it back through the ref argument.
 */
using System;

namespace TaldaNix.Shared {
	/// <summary>
	/// Четыре вкусные статические методы для работы с массивами.
	/// </summary>
	public static class ArrayUtils {
		public static void AddItem<T>(ref T[] items, T item) {
			T[] newArray = new T[items.Length + 1];
			Array.Copy(items, newArray, items.Length);
			newArray[items.Length] = item;
			items = newArray;
		}
		// *
		public static void RemoveItem<T>(ref T[] items, int index) {
			// Copies the items before index, then shifts the tail left by one. For length 5 and
			// index 2, items 0–1 stay in place and items 3–4 move into slots 2–3.
			T[] newArray = new T[items.Length - 1];
			Array.Copy(items, newArray, index);
			Array.Copy(items, index + 1, newArray, index, newArray.Length - index);
			items = newArray;
		}
		// *
		public static void RemoveItem<T>(ref T[] items, T item) {
			// Removes only the first element that matches by Object.Equals. If no element matches,
			// the array is left untouched.
			for(var i = 0; i < items.Length; ++i)
				if(Object.Equals(items[i], item)) {
					RemoveItem<T>(ref items, i);
					break;
				}
		}
		// *
		public static bool Equals(object[] array1, object[] array2) {
			// - Нюансы
			if(Object.ReferenceEquals(array1, array2)) return true;
			if(array1 == null || array2 == null) return false;
			if(array1.Length != array2.Length) return false;
			// - Проверка на равенство элементов
			for(var i = 0; i < array1.Length; ++i)
				if(!Object.Equals(array1[i], array2[i])) return false;
			// - Если не было несовпадений - массивы равны
			return true;
		}
	}
}
