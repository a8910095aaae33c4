using System;
using System.Linq;

// Usage: mono Start.exe <full class name> [args...]
public static class Start
{
	public static void Main(string[] args)
	{
		Type type = typeof(com.belrabex.std.Std).Assembly.GetType(args[0], true);
		type.GetMethod("main", new Type[] { typeof(string[]) }).Invoke(null, new object[] { args.Skip(1).ToArray() });
	}
}
