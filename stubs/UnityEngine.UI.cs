// Stand-in for Unity's UI module (UnityEngine.UI): an image that draws nothing and holds its colour.
namespace UnityEngine.UI;

public class Image : Behaviour
{
    public enum Type
    {
        Simple
    }

    public Color color { get; set; }

    public Type type { get; set; }
}
