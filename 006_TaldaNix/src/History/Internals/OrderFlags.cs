using System;

namespace TaldaNix.History.Internals
{
	/// <summary>
	/// Флаги записи потока своих заявок (V4), пишутся одним байтом. DropAll (байт 1) стоит один,
	/// без номера, цены и объема.
	/// </summary>
	[Flags]
	enum OrderFlags : byte
	{
		None = 0,
		DropAll = 1,
		Active = 2,
		Stop = 4,
		External = 8
	}
}
