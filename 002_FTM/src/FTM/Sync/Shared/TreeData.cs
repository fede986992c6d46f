/*
 * Converts booleans to and from the "1" and "0" strings of tree data; only exactly "1" reads as
 * true.
 */
namespace FTM.Sync.Shared
{
	public static class TreeData
	{
		public const string True = "1";
		public const string False = "0";

		public static string BoolToString(bool value)
		{
			return (value == false) ? False : True;
		}

		public static bool StringToBool(string value)
		{
			return !(string.IsNullOrEmpty(value) || !(value == "1"));
		}
	}
}
