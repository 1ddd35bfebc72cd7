/*
 * Registers one BepInEx plugin that hosts many feature modules through the FentetorCore base
 * class. When it wakes, it first copies the modpack's seeded config files into place, then reloads
 * its own config if that file exists, and only then runs the base Awake. Modules lists every
 * hosted feature for the base class. The soft dependencies only make BepInEx load this plugin
 * after those mods when they are installed; none of them is required.
 */
using FentetorCore;
using BepInEx;
namespace RendaTro
{
    /// <summary>
    /// One BepInEx plugin that combines everything, so there is a single mod to
    /// install. Every feature keeps its own settings and checkbox, exactly like
    /// the standalone mods: FentetorCore joins the features together.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("Searica.Valheim.TerrainTools", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ValheimLegends",BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cdev.equipmentslots",BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.alan.bettersmelter",BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ishid4.mods.betterarchery",BepInDependency.DependencyFlags.SoftDependency)]
    // Optional, and harmless while the mod is absent.
    [BepInDependency("randyknapp.mods.epicloot",BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : FentetorPlugin
    {
        /// <summary>
        /// Guid, Name and Version feed the BepInPlugin attribute above, and BepInEx takes this
        /// plugin's config file name from Guid, so changing it moves the settings to a new file.
        /// </summary>
        public const string Guid = "fentetor.valheim.world", Name = "Fentetor's World and Performance", Version = "1.0.24";

        /// <summary>
        /// PackSeed.Run marks the AppDomain the first time it is called, so if another caller in
        /// the same process reaches it first, the call here does nothing and the earlier copy
        /// stands.
        /// </summary>
        protected override void Awake()
        {
            // First, because modules read their settings when they start.
            PackSeed.Run(Logger);
            // Config was loaded before Awake began, so if the seed just replaced this plugin's own
            // file, the old values would stay in memory without this reload. The Exists check
            // skips the reload when no file is on disk yet.
            if(System.IO.File.Exists(Config.ConfigFilePath)) Config.Reload();
            // Runs after the reload, so whatever the base class starts sees the seeded values
            // rather than the ones loaded at construction.
            base.Awake();
        }

        /// <summary>
        /// Each entry pairs a module's plugin type with a display name, an id string and a
        /// description. Three entries pass defaultOn:false, and only Quiet Cleanup is also marked
        /// risky. The getter-only auto-property is filled once per instance, so every read returns
        /// the same array.
        /// </summary>
        protected override ModuleInfo[] Modules { get; } = new[]
        {
            new ModuleInfo(typeof(SailingTweaks.Plugin), "Sailing Tweaks", "fentetor.valheim.sailingtweaks",
                "Tailwind while steering, faster ships, no wave damage and more."),
            new ModuleInfo(typeof(VeinMining.Plugin), "Vein Mining", "fentetor.valheim.veinmining",
                "Hold Left Alt while mining: when one piece breaks, the whole ore deposit breaks, with full XP."),
            new ModuleInfo(typeof(FogReducer.Plugin), "Fog Reducer", "fentetor.valheim.fogreducer",
                "A fog and a brightness slider per biome, plus ones for the Mistlands mist, the Ashlands heat blur and cave haze."),
            new ModuleInfo(typeof(SmokeReducer.Plugin), "Smoke Reducer", "fentetor.valheim.smokereducer",
                "Less smoke from fires, less steam from ovens, fewer Ashlands fire puffs and a smaller dust cloud when you build, for better FPS and a clear view."),
            new ModuleInfo(typeof(PickableLights.Plugin), "Pickable Lights", "fentetor.valheim.pickablelights",
                "Glowing thistle, mushrooms, Jotun Puffs and Magecap stop adding real lights, for better FPS."),
            new ModuleInfo(typeof(HideWisp.Plugin), "Hide Wisp", "fentetor.valheim.hidewisp",
                "Off by default: your Wisplight no longer shows its wisp (no floating ball, no glow), but it still clears the mist around you.",defaultOn:false),
            new ModuleInfo(typeof(SoundLevels.Plugin), "Sound Levels", "fentetor.valheim.soundlevels",
                "Volume sliders for the shield generator's nonstop hum (20%) and the portals' hum (30%)."),
            new ModuleInfo(typeof(PlantGrowthFix.Plugin), "Plant Growth Fix", "fentetor.valheim.plantgrowthfix",
                "Crops and saplings that look fully grown but never turn pickable (a vanilla bug) finish growing, without reloading the area."),
            new ModuleInfo(typeof(FarmPerformance.Plugin), "Farm Performance", "fentetor.valheim.farmperformance",
                "Big crop fields lag less: no crop shadows, fewer Green Thumb sparkles, and a whole field harvested or grown up at once no longer freezes the game."),
            new ModuleInfo(typeof(SmartSave.Plugin), "Smart Save", "fentetor.valheim.smartsave",
                "The autosave waits for a quiet moment instead of freezing the game mid-fight."),
            new ModuleInfo(typeof(SpawnerRestore.Plugin), "Spawner Restore", "fentetor.valheim.spawnerrestore",
                "A destroyed spawner leaves a see-through ghost where it stood: look at it and pay coins to bring the spawner back."),
            new ModuleInfo(typeof(QuietCleanup.Plugin), "Quiet Cleanup", "fentetor.valheim.quietcleanup",
                "Off by default, as measured it made freezes longer: holds Unity's memory cleanup back until a quiet moment, such as with a menu open or while you stand still.",
                defaultOn:false,risky:true),
            new ModuleInfo(typeof(LagMeter.Plugin), "Lag Meter", "fentetor.valheim.lagmeter",
                "Finds out why the frame rate drops: times every engine system, script and mod, and reports each second below 40 fps (off by default).",
                defaultOn:false) };
    }
}
