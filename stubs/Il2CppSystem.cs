// Stand-in for the game's Il2Cpp core library (Il2CppSystem): a type handle wrapping the managed
// type it was made from.
namespace Il2CppSystem;

public sealed class Type
{
    internal Type(System.Type managedType)
    {
        ManagedType = managedType;
    }

    internal System.Type ManagedType { get; }
}
