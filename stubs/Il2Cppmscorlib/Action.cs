/*
 * Stand-in for the generated Il2Cppmscorlib interop assembly: the managed wrapper of an IL2CPP
 * System.Action object, which only carries the native object's pointer.
 */
namespace Il2CppSystem;

public class Action
{
    public IntPtr Pointer { get; }
    public Action(IntPtr pointer) => Pointer = pointer;
}
