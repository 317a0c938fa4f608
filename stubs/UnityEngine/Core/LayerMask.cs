// Stand-in for Unity's UnityEngine.LayerMask: layer names to numbers and masks, with Valheim's layer name table.
namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] s_names = BuildNames();

        /// <summary>
        /// The layer names are a fixed table here, unlike Unity, which reads them from the
        /// project's tag manager settings. Slots left unnamed hold empty strings, and NameToLayer
        /// never matches them because it returns -1 for an empty name first.
        /// </summary>
        static string[] BuildNames()
        {
            var n = new string[32];
            for (int i = 0; i < 32; i++)
            {
                n[i] = "";
            }
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            n[8] = "effect";
            n[9] = "character";
            n[10] = "piece";
            n[11] = "terrain";
            n[12] = "item";
            n[13] = "ghost";
            n[14] = "character_trigger";
            n[15] = "static_solid";
            n[16] = "piece_nonsolid";
            n[17] = "character_ghost";
            n[18] = "hitbox";
            n[19] = "skybox";
            n[20] = "Default_small";
            n[21] = "WaterVolume";
            n[22] = "weapon";
            n[23] = "blocker";
            n[24] = "pathblocker";
            n[25] = "viewblock";
            n[26] = "character_net";
            n[27] = "character_noenv";
            n[28] = "vehicle";
            n[29] = "smoke";
            return n;
        }

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            for (int i = 0; i < 32; i++)
            {
                if (s_names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null)
            {
                return 0;
            }
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
