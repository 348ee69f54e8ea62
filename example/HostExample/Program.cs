using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace HostExample
{
	/// <summary>
	/// Plays the CAD host's loader: HostExample.exe MENUNAME WSCURRENT CLASS METHOD [ARG...]
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.Error.WriteLine("usage: HostExample.exe MENUNAME WSCURRENT CLASS METHOD [ARG...]");
				return 2;
			}
			// MENUNAME is the main customization file's path without its extension; its folder is
			// the host's support folder, where relative partial file entries are found.
			string menuName = Path.GetFullPath(args[0]);
			Application.SetSystemVariable("MENUNAME", menuName);
			Application.SetSystemVariable("WSCURRENT", args[1]);
			Directory.SetCurrentDirectory(Path.GetDirectoryName(menuName));

			// Each part's namespace is its assembly's name.
			Type type = new[] { "AstCUIHandler", "StartupLoaderHelper" }
				.Select(part => Assembly.Load(part).GetType(part + "." + args[2]))
				.FirstOrDefault(found => found != null);
			if (type == null)
			{
				Console.Error.WriteLine("no class " + args[2]);
				return 2;
			}
			object instance = Activator.CreateInstance(type);
			MethodInfo method = type.GetMethod(args[3]);
			object result = method.Invoke(instance, args.Skip(4).ToArray());
			if (method.ReturnType != typeof(void))
			{
				Console.WriteLine(result);
			}
			return 0;
		}
	}
}
