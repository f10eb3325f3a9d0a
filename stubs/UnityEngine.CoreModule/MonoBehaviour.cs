/*
 * Stand-in for Unity's UnityEngine.CoreModule assembly (the game engine can't be had here): only the
 * MonoBehaviour base that an injected component derives from, holding its native object pointer.
 */
namespace UnityEngine;

public class MonoBehaviour
{
    public IntPtr Pointer { get; }
    public MonoBehaviour(IntPtr pointer) => Pointer = pointer;
}
