// Stand-in for BepInEx, the Unity plug-in framework the Hydra plug-in is written for (it ships with
// the game's mod install, not with this repository). Only what plugin/HydraPlugin.cs uses: the base
// class and the two attributes a host reads to find and order plug-ins.
using System;

namespace BepInEx
{
	// Base class of every plug-in; the host creates the subclass and calls its Awake.
	public abstract class BaseUnityPlugin
	{
	}

	// Marks the plug-in class and names it.
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string guid, string name, string version)
		{
			this.GUID = guid;
			this.Name = name;
			this.Version = version;
		}

		public string GUID { get; private set; }

		public string Name { get; private set; }

		public string Version { get; private set; }
	}

	// Names another plug-in this one needs (hard) or can use (soft).
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		public enum DependencyFlags
		{
			HardDependency = 1,
			SoftDependency = 2
		}

		public BepInDependency(string dependencyGuid, DependencyFlags flags = DependencyFlags.HardDependency)
		{
			this.DependencyGUID = dependencyGuid;
			this.Flags = flags;
		}

		public string DependencyGUID { get; private set; }

		public DependencyFlags Flags { get; private set; }
	}
}
