using BepInEx;
using FentetorCore;

namespace RendaTro
{
    /// <summary>
    /// BepInEx registers the plugin under the Guid constant below.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : FentetorPlugin
    {
        public const string Guid = "fentetor.valheim.world";
        public const string Name = "Fentetor's World and Performance";
        public const string Version = "1.0.13";

        /// <summary>
        /// The VeinMining entry's id is the same text as VeinMining.Plugin.Guid. Its description
        /// names Left Alt, which is only that module's default key and can be changed in its
        /// config.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } =
        {
            new ModuleInfo(typeof(SailingTweaks.Plugin), "Sailing Tweaks", "fentetor.valheim.sailingtweaks",
                "Tailwind while steering, faster ships, no wave damage and more.", null, true, false, null),
            new ModuleInfo(typeof(VeinMining.Plugin), "Vein Mining", "fentetor.valheim.veinmining",
                "Hold Left Alt while mining: when one piece breaks, the whole ore deposit breaks, with full XP.", null, true, false, null),
            new ModuleInfo(typeof(FogReducer.Plugin), "Fog Reducer", "fentetor.valheim.fogreducer",
                "A fog and a brightness slider per biome, plus ones for the Mistlands mist, the Ashlands heat blur and cave haze.", null, true, false, null),
            new ModuleInfo(typeof(SmokeReducer.Plugin), "Smoke Reducer", "fentetor.valheim.smokereducer",
                "Less smoke from fires, less steam from ovens and fewer Ashlands fire puffs, for better FPS.", null, true, false, null),
            new ModuleInfo(typeof(PickableLights.Plugin), "Pickable Lights", "fentetor.valheim.pickablelights",
                "Glowing thistle, mushrooms, Jotun Puffs and Magecap stop adding real lights, for better FPS.", null, true, false, null),
            new ModuleInfo(typeof(SoundLevels.Plugin), "Sound Levels", "fentetor.valheim.soundlevels",
                "Volume sliders for the shield generator's nonstop hum (20%) and the portals' hum (30%).", null, true, false, null),
            new ModuleInfo(typeof(PlantGrowthFix.Plugin), "Plant Growth Fix", "fentetor.valheim.plantgrowthfix",
                "Crops and saplings that look fully grown but never turn pickable (a vanilla bug) finish growing, without reloading the area.", null, true, false, null),
            new ModuleInfo(typeof(FarmPerformance.Plugin), "Farm Performance", "fentetor.valheim.farmperformance",
                "Big crop fields lag less: no crop shadows, fewer Green Thumb sparkles, and a whole field harvested at once no longer freezes the game.", null, true, false, null),
            new ModuleInfo(typeof(SmartSave.Plugin), "Smart Save", "fentetor.valheim.smartsave",
                "The autosave waits for a quiet moment instead of freezing the game mid-fight.", null, true, false, null),
            new ModuleInfo(typeof(QuietCleanup.Plugin), "Quiet Cleanup", "fentetor.valheim.quietcleanup",
                "Off by default, as measured it made freezes longer: holds Unity's memory cleanup back until a quiet moment, such as with a menu open or while you stand still.", null, false, true, null),
            new ModuleInfo(typeof(LagMeter.Plugin), "Lag Meter", "fentetor.valheim.lagmeter",
                "Finds out why the frame rate drops: times every engine system, script and mod, and reports each second below 40 fps (off by default).", null, false, false, null)
        };
    }
}
