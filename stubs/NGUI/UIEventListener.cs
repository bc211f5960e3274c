// Stand-in for NGUI's UIEventListener: only its VoidDelegate is used.
using UnityEngine;

public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
}
