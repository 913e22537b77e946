/*
 * Eight language codes numbered 0 to 7, starting with Ru at 0.
 */
namespace AlraNix.Domain
{
    public enum LanguageEnum
    {
        Ru = 0,
        En = 1,
        El = 2,
        Es = 3,
        Pt = 4,
        De = 5,
        Zh = 6,
        Lv = 7
    }
}
