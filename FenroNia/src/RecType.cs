/*
 * Short codes that tag each stored value as string, real, short, integer or handle.
 */
namespace FenroNia
{
    enum RecType : short
    {
        String = 1,
        Real = 40,
        Short = 70,
        Integer = 90,
        Handle = 300
    }
}
