/*
 * Holds the mod's version string as a single compile-time constant.
 */
namespace BrasaVo
{
    internal static class ModVersion
    {
        public const string Value = "0.6.0";
    }
}
