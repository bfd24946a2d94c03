// Stand-in for Il2CppInterop's Il2CppObjectBase, the base of every wrapped IL2CPP object.
// Here objects are plain managed ones, so TryCast is a plain type test.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
