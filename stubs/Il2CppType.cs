// Stand-in for Il2CppInterop's runtime, which bridges the mod to the game's Il2Cpp types: the
// Il2Cpp type handle of a managed type.
namespace Il2CppInterop.Runtime;

public static class Il2CppType
{
    public static Il2CppSystem.Type Of<T>()
    {
        return new Il2CppSystem.Type(typeof(T));
    }
}
