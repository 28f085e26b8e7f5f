/*
 * A value-type identifier wrapping one int: Create hands out ids from a static counter, and
 * constructing from a known value raises that counter so later Create calls do not repeat it.
 * Equality, hashing and formatting all use the int alone, and the struct converts implicitly to
 * int.
 */
using System;

using TaldaNix.Types.Serialization;

namespace TaldaNix.Types
{
	/// <summary>
	/// Уникальный идентификатор
	/// </summary>
	[QuidNode]
	struct Quid: IFormattable
	{
		static int lastId = 0;
		int value;

		// Создание новой сущности
		public static Quid Create()
		{
			var id = new Quid();
			// The counter starts at 0, so the first Create gives 1; after new Quid(10) the next
			// Create gives 11.
			id.value = ++lastId;
			return id;
		}

		/// <summary>
		/// Получает значение
		/// </summary>
		public int Value
		{
			get { return value; }
		}

		/// <summary>
		/// Создает сущность по известному значению
		/// </summary>
		public Quid (int value)
		{
			this.value = value;
			if (lastId < value)
				lastId = value;
		}

		#region Перегрузка базовых операций

		public override bool Equals(object obj)
		{
			if (!(obj is Quid))
				return false;
			return value == ((Quid)obj).value;
		}

		public override int GetHashCode()
		{
			return value;
		}

		public override string ToString()
		{
			return value.ToString();
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			return value.ToString(format, formatProvider);
		}

		#endregion

		public static bool operator ==(Quid id1, Quid id2)
		{
			return id1.value == id2.value;
		}

		public static bool operator !=(Quid id1, Quid id2)
		{
			return id1.value != id2.value;
		}

		public static implicit operator int(Quid quid)
		{
			return quid.value;
		}

	}
}
