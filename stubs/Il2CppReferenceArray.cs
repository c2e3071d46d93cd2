// Stand-in for Il2CppInterop's array wrapper, through which the mod passes arrays to the game.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public sealed class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
{
    private readonly T[] _items;

    public Il2CppReferenceArray(T[] items)
    {
        _items = (T[])items.Clone();
    }

    public IEnumerator<T> GetEnumerator()
    {
        return ((IEnumerable<T>)_items).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
