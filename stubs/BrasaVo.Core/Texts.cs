// Stands in for the maker's core library (BrasaVo.Core): a plug-in's texts, added to the game's localization.
using System.IO;
using System.Linq;
using System.Reflection;

namespace BrasaVo.Core
{
    public static class Texts
    {
        /// Reads the embedded file's `key = value` lines (blank and # lines skipped) into the game's words.
        public static void Load(Assembly assembly, string file)
        {
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == file || n.EndsWith("." + file));
            if (name == null) return;
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name));
            for (string line; (line = reader.ReadLine()) != null;)
            {
                line = line.Trim();
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || eq < 0) continue;
                Localization.instance.AddWord(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            }
        }
    }
}
