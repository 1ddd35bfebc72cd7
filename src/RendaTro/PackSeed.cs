using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;

namespace RendaTro
{
    /// <summary>
    /// A seed is a tree of ordinary BepInEx config files, shipped with the modpack
    /// and copied over the player's files when the game starts. The player's own
    /// files always win the first time they appear, and stay theirs after that.
    /// </summary>
    internal static class PackSeed
    {
        /// <summary>
        /// Marker stored in place of a hash in seeded.txt. It means the file belongs to the player
        /// and is skipped on every later run.
        /// </summary>
        private const string Own="own";
        /// <summary>
        /// AppDomain data is shared by every plugin in the process, so this key keeps seeding to a
        /// single pass.
        /// </summary>
        private const string RanKey="fentetor.modpack.seeded";

        internal static void Run(BepInEx.Logging.ManualLogSource log)
        {
            // Seed once per process, whichever plugin gets here first.
            if(AppDomain.CurrentDomain.GetData(RanKey)!=null) return;
            // This is set before seeding, so a pass that throws is not retried by another plugin
            // in the same process.
            AppDomain.CurrentDomain.SetData(RanKey,true);
            try
            {
                Seed(log,Paths.ConfigPath);
            }
            catch(Exception ex)
            {
                // Failures are logged and swallowed, so the calling plugin's Awake still goes on.
                log?.LogWarning("Modpack settings not applied: "+ex.Message);
            }
        }

        /// <summary>
        /// seeded.txt holds one line per seed file, either "relative path&lt;TAB&gt;hash" or
        /// "relative path&lt;TAB&gt;own". Without a seed folder nothing is touched, not even
        /// seeded.txt.
        /// </summary>
        internal static void Seed(BepInEx.Logging.ManualLogSource log,string config)
        {
            string seed=Path.Combine(config,"FentetorModpack","seed"),record=Path.Combine(config,"FentetorModpack","seeded.txt");
            if(!Directory.Exists(seed)) return;
            // Names match ignoring case, so "A.cfg" and "a.cfg" share one record.
            var written=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            if(File.Exists(record))
                foreach(string line in File.ReadAllLines(record))
                {
                    // Whitespace around the hash would fail every lookup below without being a change.
                    int cut=line.LastIndexOf('\t');
                    // Lines with no tab, or with the tab first, are dropped. A repeated name keeps
                    // its last value.
                    if(cut>0) written[line.Substring(0,cut)]=line.Substring(cut+1).Trim();
                }
            int applied=0,kept=0,reread=0;
            // Files created before this moment existed before the game started, so they are the
            // player's.
            DateTime started=Process.GetCurrentProcess().StartTime.ToUniversalTime();

            foreach(string source in Directory.GetFiles(seed,"*",SearchOption.AllDirectories))
            {
                // For example, seed "...\seed" and source "...\seed\Sub\x.cfg" give "Sub\x.cfg",
                // which is copied to config\Sub\x.cfg.
                string name=source.Substring(seed.Length).TrimStart(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
                string target=Path.Combine(config,name);
                written.TryGetValue(name,out string last);
                if(last==Own) continue;                               // yours now, for good

                string hash=Hash(source);
                bool read=false;
                if(last==null)
                {
                    // The first run: whatever the player had before the game started
                    // stays theirs and is never taken down again. A file created after
                    // the game started is replaced and read again.
                    if(File.Exists(target))
                    {
                        if(File.GetCreationTimeUtc(target)<started){written[name]=Own;kept++;continue;}
                        // Only files created during this run are reloaded, because their plugin
                        // may already have read them.
                        read=true;
                    }
                }
                else
                {
                    // This also holds when the target was deleted, so a missing file is not
                    // restored until the seed file changes.
                    if(last==hash) continue;                          // already what the modpack wants
                    // Changed since it was last copied: yours, from the moment you touched it.
                    if(File.Exists(target)&&Hash(target)!=last){written[name]=Own;kept++;continue;}
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source,target,true);
                // The seed's hash is stored, so on the next run a target with the same hash counts
                // as untouched.
                written[name]=hash;
                applied++;
                if(read&&Reloader(target)) reread++;
            }
            // The file is rewritten on every pass in sorted order, including the "own" entries.
            File.WriteAllLines(record,written.OrderBy(p=>p.Key,StringComparer.OrdinalIgnoreCase).Select(p=>p.Key+"\t"+p.Value));
            if(applied>0||kept>0) log?.LogInfo($"Modpack settings: {applied} files applied ({reread} read again at once), {kept} kept as the player's own.");
        }

        /// <summary>
        /// Seed calls through this field, so the reload step can be replaced.
        /// </summary>
        internal static Func<string,bool> Reloader=Reload;

        /// <summary>
        /// Reloads the config of the loaded plugin that is backed by the given file,
        /// so a running module picks up what is now on disk.
        /// </summary>
        private static bool Reload(string target)
        {
            string path=Path.GetFullPath(target);
            foreach(var info in Chainloader.PluginInfos.Values)
            {
                BaseUnityPlugin plugin=info?.Instance;
                // Plugins without an instance or a config file path are skipped.
                if(plugin==null||plugin.Config==null||string.IsNullOrEmpty(plugin.Config.ConfigFilePath)) continue;
                if(string.Equals(Path.GetFullPath(plugin.Config.ConfigFilePath),path,StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first matching plugin is reloaded.
                    plugin.Config.Reload();
                    return true;
                }
            }
            return false;
        }

        private static string Hash(string path)
        {
            using(SHA1 sha=SHA1.Create())
            using(FileStream file=File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-","");
        }
    }
}
