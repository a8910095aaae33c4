/*
 * Writes log lines to the console only after setEnabled(true); by default every call is dropped.
 * finest collects text in a shared buffer, and the next finestln prints that text followed by its
 * own argument as one line, then drops the buffer.
 */
using System;
namespace com.belrabex.chartparsing
{
	public class Logger
	{
		private static bool silent = true;
		private static com.belrabex.std.StringBuf buffer = null;
		public static void finest(String str)
		{
			if (!silent)
			{
				if (buffer == null)
				{
					buffer = new com.belrabex.std.StringBuf();
				}
				buffer.add(str);
			}
		}
		public static void finestInt(int n)
		{
			finest("" + n);
		}
		public static void finestEmpty()
		{
			finest("");
		}
		public static void finestln(String str)
		{
			if (!silent)
			{
				if (buffer != null)
				{
					buffer.add(str);
					System.Console.WriteLine(buffer.ToString());
					buffer = null;
				}
				else
				{
					System.Console.WriteLine(str);
				}
			}
		}
		public static void finestlnInt(int n)
		{
			finestln("" + n);
		}
		public static void finestlnEmpty()
		{
			finestln("");
		}
		public static void setEnabled(Boolean b)
		{
			silent = !b;
		}
	}
}
