using System;
using System.IO;
using Xunit;

namespace CoreTuning.Tests
{
	// the host's part (examples/PluginHost) starts the Hydra plug-in, whose Awake registers the
	// "hydra" bundle with OtherLoader from the plug-in's own folder. The plug-in is first installed in a
	// plugins folder of its own, as in a game (xunit shadow-copies the test folder's DLLs elsewhere).
	public class PluginTests
	{
		[Fact]
		public void HostStartsHydraPluginAndItsBundleIsLoadedFromItsFolder()
		{
			string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "plugins", "Hydra");
			Directory.CreateDirectory(folder);
			foreach (string file in new string[] { "HydraPlugin.dll", "hydra" })
			{
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file), true);
			}
			StringWriter log = new StringWriter();

			Assert.NotNull(PluginHost.Program.LoadPlugin(Path.Combine(folder, "HydraPlugin.dll"), log));
			Assert.Contains("Soltavan.Hydra started", log.ToString());
			Assert.Contains(Path.Combine(folder, "hydra"), OtherLoader.OtherLoader.LoadedBundles);
		}
	}
}
