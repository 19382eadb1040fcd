using UnityEngine;

namespace BrasaVo.ProgressivePortals
{
    /// One portal tier: its boss, materials, look and what it lets through.
    public class Tier
    {
        /// <summary>
        /// Chain orders what each tier lets through; a higher Chain takes in every lower tier.
        /// </summary>
        public int Level, Chain;

        public bool Yggdrasil => Prefab == "BrasaVo_portal_yggdrasil";

        /// World key set once the tier's trophy hangs on its boss stone.
        public string HeadKey =>
            "brasavo_portal_" + Prefab.Substring("BrasaVo_portal_".Length) + "_head";
        /// <summary>
        /// Boss is the enemy's localization key, which is also the key in the kill stats.
        /// </summary>
        public string Boss, Trophy, Prefab, Token, Material, Wood;
        public Color Glow, GlowDeep;

        public string NameToken => "$" + Token;
        public string DescriptionToken => "$" + Token + "_description";
        public float GlowStrength;

        public float FrameHue, FrameSaturation, FrameValue;

        public float FrameFloor;
        public string[] Lets;

        /// Hildir's chest this tier lets through, or null if none.
        public string HildirChest;
    }
}
