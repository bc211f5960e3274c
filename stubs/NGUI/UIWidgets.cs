// Stand-in for NGUI's UISprite, UIAtlas, UILabel and UIFont: the texture and font references only.
using UnityEngine;

public class UIAtlas : MonoBehaviour
{
    public Material spriteMaterial;
}

public class UISprite : MonoBehaviour
{
    public UIAtlas atlas;
}

public class UIFont : MonoBehaviour
{
    public Font dynamicFont;
    public UIAtlas atlas;
}

public class UILabel : MonoBehaviour
{
    public UIFont bitmapFont;
}
