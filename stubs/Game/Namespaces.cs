// Stand-in for game and Il2CppInterop namespaces that the mod imports but calls nothing from:
// each needs one public type for the mod's using directive to resolve. These types are empty
// and used by nothing.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ImportedOnly
    {
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    public static class ImportedOnly
    {
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    public static class ImportedOnly
    {
    }
}

namespace Il2CppSLZ.Marrow.Behaviours
{
    public static class ImportedOnly
    {
    }
}

namespace Il2CppSLZ.Marrow.Input
{
    public static class ImportedOnly
    {
    }
}

namespace Il2CppSLZ.Marrow.VFX
{
    public static class ImportedOnly
    {
    }
}

namespace Il2CppSLZ.VFX
{
    public static class ImportedOnly
    {
    }
}
