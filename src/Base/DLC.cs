/*
 * Identifies content packs by explicit numbers from one to ten. Zero is not a member, so a default
 * DLC value matches no pack.
 */
namespace PELRILOR.Base
{
    public enum DLC {
        DLC1_Survival=1,
        fDLC1_Unbreakable=2,
        fDLC2_IronMode=3,
        fDLC3_RandomWorld=4,
        fDLC4_ClassicMode=5,

        DeluxeContent=6,
        SeasonPass=7,
        Demo=8,
        DLC2_Quests=9,
        DLC3_Final=10,
    }
}
