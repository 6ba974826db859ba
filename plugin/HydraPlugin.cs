/*
 * On startup, registers the directory holding this plugin's DLL with OtherLoader under the
 * Soltavan.Hydra id.
 */
using BepInEx;
using System.Reflection;
using System.IO;
using System.Runtime.CompilerServices;
using OtherLoader;

[BepInPlugin("Soltavan.Hydra", "Soltavan.Hydra", "1.0.0")]
[BepInDependency("Soltavan.OtherLoader", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("soltavan.shipyard.modpack", BepInDependency.DependencyFlags.SoftDependency)]
public class HydraPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Set when the class is first used, so asset paths point beside this plugin's DLL.
    /// </summary>
    static string BasePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

    void Awake()
    {
        LoadAssets();
    }

    void LoadAssets()
    {
        // The hard dependency makes BepInEx load OtherLoader first, so this call is available
        // here.
        OtherLoader.OtherLoader.RegisterDirectLoad(BasePath, "Soltavan.Hydra", "", "", "hydra", "");
    }
}
