namespace TaldaNix.Shared
{
	public static class StringUtils
	{
		/// <summary>Число из строки; 0 для пустой или неверной строки.</summary>
		public static long ToInt64(string s)
		{
			long value;
			return long.TryParse(s, out value) ? value : 0;
		}

		/// <summary>Число из строки; 0 для пустой или неверной строки.</summary>
		public static int ToInt32(string s)
		{
			int value;
			return int.TryParse(s, out value) ? value : 0;
		}
	}
}
