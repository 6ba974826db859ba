// Example host for the Hydra plug-in. It does what BepInEx does for a plug-in and no more: load the
// plug-in DLL, find the class marked [BepInPlugin], create it and call its Awake (in the game Unity
// calls Awake when the plug-in component is added; here it is called through reflection).
// Usage: mono PluginHost.exe [path/to/HydraPlugin.dll]   (default: the HydraPlugin.dll beside this exe)
using System;
using System.IO;
using System.Reflection;
using BepInEx;

namespace PluginHost
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string path = args.Length > 0 ? args[0] : Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "HydraPlugin.dll");
			return Program.LoadPlugin(Path.GetFullPath(path), Console.Out) == null ? 1 : 0;
		}

		// Loads the plug-in in `path` and starts it; returns the plug-in object, or null when the DLL has none.
		public static BaseUnityPlugin LoadPlugin(string path, TextWriter log)
		{
			log.WriteLine("PluginHost: loading " + path);
			Assembly assembly = Assembly.LoadFrom(path);
			foreach (Type type in assembly.GetTypes())
			{
				BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
				if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
				{
					continue;
				}
				log.WriteLine("PluginHost: found plug-in " + info.Name + " " + info.Version + " (" + info.GUID + ") in class " + type.FullName);
				BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(type, true);
				MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (awake != null)
				{
					log.WriteLine("PluginHost: calling " + type.Name + ".Awake");
					awake.Invoke(plugin, null);
				}
				log.WriteLine("PluginHost: " + info.GUID + " started");
				return plugin;
			}
			log.WriteLine("PluginHost: no [BepInPlugin] class in " + path);
			return null;
		}
	}
}
