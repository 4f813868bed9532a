/*
 * Names each kind of fish; Nothing, value 0, is what the tests expect an empty inventory to hold.
 */
namespace Celeste.Mod.LakeSideCode.FishDefs
{
    public enum FishType
    {
        Nothing,
        Coin,
        Bass,
        Trout,
        Spring,
        Stone,
        StoneEater,
        Blahaj,
        Bomb,
        Leaf,
        Angel,
        Devil,
        Cooked,
        Mythic
    }
}
