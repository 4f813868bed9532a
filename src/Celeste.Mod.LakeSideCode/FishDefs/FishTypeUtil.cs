/*
 * Maps each FishType to its dialog key and its texture path. Both switches cover the same thirteen
 * types and throw for any other value, including FishType.Nothing. TexPath also lets an Angel and
 * Devil pairing share one combined texture.
 */
using Celeste.Mod.LakeSideCode.Triggers;

namespace Celeste.Mod.LakeSideCode.FishDefs
{
    public static class FishTypeUtil
    {
        /// <summary>
        /// Builds a key of the form LAKESIDE_FISH_&lt;NAME&gt;_NAME; for example, Bass gives
        /// LAKESIDE_FISH_BASS_NAME. Mythic uses a word that differs from its enum name.
        /// </summary>
        public static string DialogName(FishType type)
        {
            string name;
            switch (type)
            {
                case FishType.Coin:
                    name = "COIN";
                    break;
                case FishType.Bass:
                    name = "BASS";
                    break;
                case FishType.Trout:
                    name = "TROUT";
                    break;
                case FishType.Spring:
                    name = "SPRING";
                    break;
                case FishType.Stone:
                    name = "STONE";
                    break;
                case FishType.StoneEater:
                    name = "STONEEATER";
                    break;
                case FishType.Blahaj:
                    name = "BLAHAJ";
                    break;
                case FishType.Bomb:
                    name = "BOMB";
                    break;
                case FishType.Leaf:
                    name = "LEAF";
                    break;
                case FishType.Angel:
                    name = "ANGEL";
                    break;
                case FishType.Devil:
                    name = "DEVIL";
                    break;
                case FishType.Cooked:
                    name = "COOKED";
                    break;
                case FishType.Mythic:
                    name = "FORTNITE";
                    break;
                default:
                    throw new System.Exception($"Unknown FishType: {type}");
            }

            return $"LAKESIDE_FISH_{name}_NAME";
        }

        /// <summary>
        /// Only Angel and Devil read second: either one paired with the other gives the same
        /// combined file. With smaller, a smaller/ folder is inserted, so TexPath(Bass, null, true)
        /// ends in fish/smaller/bass. The Fish constructor passes smaller as true.
        /// </summary>
        public static string TexPath(FishType type, FishType? second = null, bool smaller = false)
        {
            string file;
            switch (type)
            {
                case FishType.Coin:
                    file = "coin";
                    break;
                case FishType.Bass:
                    file = "bass";
                    break;
                case FishType.Trout:
                    file = "trout";
                    break;
                case FishType.Spring:
                    file = "spring";
                    break;
                case FishType.Stone:
                    file = "stone";
                    break;
                case FishType.StoneEater:
                    file = "stoneeater";
                    break;
                case FishType.Blahaj:
                    file = "blahaj";
                    break;
                case FishType.Bomb:
                    file = "bomb";
                    break;
                case FishType.Leaf:
                    file = "leaf";
                    break;
                case FishType.Angel:
                    file = second == FishType.Devil ? "angelguppy" : "angel";
                    break;
                case FishType.Devil:
                    file = second == FishType.Angel ? "angelguppy" : "devil";
                    break;
                case FishType.Cooked:
                    file = "cooked";
                    break;
                case FishType.Mythic:
                    file = "fortnite";
                    break;
                default:
                    throw new System.Exception($"Unknown FishType: {type}");
            }

            // File names are lowercase and carry no extension, since GFX.Game looks textures up by
            // atlas path.
            return $"objects/Phobscodestuff/Lakesidecodestuff/fish/{(smaller ? "smaller/" : "")}{file}";
        }
    }
}
