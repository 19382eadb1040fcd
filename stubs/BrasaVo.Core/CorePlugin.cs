// Stands in for the maker's core library (BrasaVo.Core): the core plug-in and its API version check.
using BepInEx;
using BepInEx.Logging;

namespace BrasaVo.Core
{
    [BepInPlugin(Guid, Name, "2.0.0")]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.brasavo.core", Name = "BrasaVo Core";

        public static int ApiVersion = 2;

        internal static readonly ManualLogSource Log = new ManualLogSource(Name);

        /// Whether a plug-in built against core API `api` can run on this core.
        public static bool RequireApi(string plugin, int api)
        {
            if (api == ApiVersion) return true;
            Log.LogError($"{plugin} needs core API {api}, but this core has API {ApiVersion}: it stays off");
            return false;
        }
    }
}
