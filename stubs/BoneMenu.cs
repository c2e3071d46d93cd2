// Stand-in for BoneLib's BoneMenu, the game's mod menu: pages holding elements, and a bool element
// that flips its value and reports it when the player presses it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu;

public abstract class Element
{
    protected Element(string name, Color color)
    {
        Name = name;
        Color = color;
    }

    public string Name { get; }

    public Color Color { get; }
}

public sealed class Page : Element
{
    public Page(string name, Color color) : base(name, color)
    {
    }

    // Set by the host once its menu exists; null before that.
    public static Page Root { get; set; }

    public List<Element> Elements { get; } = new List<Element>();

    public Page CreatePage(string name, Color color, int maxElements, bool createLink)
    {
        Page page = new Page(name, color);
        if (createLink)
            Elements.Add(page);
        return page;
    }

    public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
    {
        BoolElement element = new BoolElement(name, color, value, callback);
        Elements.Add(element);
        return element;
    }
}

public sealed class BoolElement : Element
{
    private readonly Action<bool> _callback;

    public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
    {
        Value = value;
        _callback = callback;
    }

    public bool Value { get; private set; }

    public void Press()
    {
        Value = !Value;
        _callback(Value);
    }
}
