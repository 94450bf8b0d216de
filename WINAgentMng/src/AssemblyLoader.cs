using System;
using System.IO;
using System.Reflection;

namespace WinAgent
{
	/// <summary>
	/// Finds assemblies loaded by name, such as the dump plug-in of the panel's version, beside the
	/// program.
	/// </summary>
	public static class AssemblyLoader
	{
		public static void Init()
		{
			AppDomain.CurrentDomain.AssemblyResolve += resolve;
		}

		private static Assembly resolve(object sender, ResolveEventArgs args)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new AssemblyName(args.Name).Name + ".dll");
			return File.Exists(path) ? Assembly.LoadFrom(path) : null;
		}
	}
}
