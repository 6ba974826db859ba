// Stand-in for OtherLoader, the mod that loads Unity asset bundles for other plug-ins (it ships with
// the game's mod install, not with this repository). Only the member the Hydra plug-in calls:
// RegisterDirectLoad finds each named bundle file in the plug-in's folder, loads it (reads its
// bytes; there is no Unity here to turn them into assets) and reports what it loaded.
using System;
using System.Collections.Generic;
using System.IO;

namespace OtherLoader
{
	public class OtherLoader
	{
		// Full paths of the bundles loaded so far, in load order.
		public static readonly List<string> LoadedBundles = new List<string>();

		// folderPath: where the bundles are; guid: the registering plug-in; dependency: the GUID of a mod
		// whose bundles should come first (this stand-in loads at once, so it is only recorded in the log
		// line); loadFirst / loadAny / loadLast: comma-separated bundle names, loaded in that order.
		public static void RegisterDirectLoad(string folderPath, string guid, string dependency, string loadFirst, string loadAny, string loadLast)
		{
			foreach (string names in new string[] { loadFirst, loadAny, loadLast })
			{
				if (string.IsNullOrEmpty(names))
				{
					continue;
				}
				foreach (string entry in names.Split(','))
				{
					string name = entry.Trim();
					if (name.Length == 0)
					{
						continue;
					}
					string path = Path.Combine(folderPath, name);
					if (!File.Exists(path))
					{
						Console.Error.WriteLine("OtherLoader: error: bundle " + name + " not found in " + folderPath + " for " + guid);
						continue;
					}
					byte[] data = File.ReadAllBytes(path);
					OtherLoader.LoadedBundles.Add(path);
					Console.WriteLine("OtherLoader: loaded bundle " + name + " (" + data.Length + " bytes) for " + guid + (string.IsNullOrEmpty(dependency) ? "" : " after " + dependency));
				}
			}
		}
	}
}
