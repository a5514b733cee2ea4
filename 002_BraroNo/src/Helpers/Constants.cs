/*
 * Shared enums for language, gender and dialect; GenderType pins explicit values, with notset at
 * -1.
 */
namespace BraroNo.Helpers
{
    public enum LanguageType
    {
        zh,
        en,
        jp,
        kr,
        de,
        fr
    }

    public enum GenderType
    {
        notset = -1,
        male = 0,
        female = 1,
        unknow = 2,
    }

    public enum Dialect
    {
        en,
        zh_cn,
        zh_gz,
        ja,
        ko,
        de,
        fr
    }
}
