// Stand-in for Il2CppInterop and Il2CppSystem (the IL2CPP interop layer of the host), plain, written
// from the plug-in's calls. IL2CPP's method table holds each game method the plug-in patches natively:
// a block of unmanaged memory with its vanilla x86-64 bytes, and a MethodInfo whose first field
// points at that block.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long nextPointer = 0x10000;

        public IntPtr Pointer { get; private set; }
        public bool WasCollected { get; internal set; }

        public Il2CppObjectBase(IntPtr pointer) =>
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref nextPointer, 16);

        /// <summary>A copy made by the engine is a native object of its own.</summary>
        internal void ResetPointer()
        {
            Pointer = (IntPtr)Interlocked.Add(ref nextPointer, 16);
            WasCollected = false;
        }

        /// <summary>
        /// Builds a new type from the managed class name on every call, where Il2CppInterop returns
        /// the IL2CPP runtime's type for the object's class.
        /// </summary>
        public Il2CppSystem.Type GetIl2CppType() => new(GetType().Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
    {
        private readonly T[] items;
        public Il2CppReferenceArray(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new(items);
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        public Type(string name) => Name = name;
        public string Name { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>
        /// This stub binds the method to the delegate type as an ordinary managed delegate, where
        /// Il2CppInterop creates an IL2CPP delegate object that native code can call.
        /// </summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Delegate =>
            (T)(d.Method.IsStatic ? Delegate.CreateDelegate(typeof(T), d.Method) : Delegate.CreateDelegate(typeof(T), d.Target, d.Method));
    }

    public static class IL2CPP
    {
        private static readonly Dictionary<IntPtr, string> classes = new();

        private static IntPtr Handle(string key)
        {
            foreach (var kv in classes) if (kv.Value == key) return kv.Key;
            var h = (IntPtr)(0x1000 + 8 * (classes.Count + 1));
            classes[h] = key;
            return h;
        }

        /// <summary>
        /// The namespace argument is ignored here, and only classes listed in GameCode are found;
        /// Il2CppInterop's lookup resolves any class of the game by assembly, namespace and name.
        /// </summary>
        public static IntPtr GetIl2CppClass(string assemblyName, string namespaze, string className) =>
            GameCode.Has(assemblyName + "/" + className) ? Handle(assemblyName + "/" + className) : IntPtr.Zero;

        public static IntPtr GetIl2CppNestedType(IntPtr enclosingType, string nestedTypeName) =>
            classes.TryGetValue(enclosingType, out var k) && GameCode.Has(k + "/" + nestedTypeName)
                ? Handle(k + "/" + nestedTypeName) : IntPtr.Zero;

        public static IntPtr il2cpp_class_get_method_from_name(IntPtr klass, string name, int argsCount) =>
            classes.TryGetValue(klass, out var k) ? GameCode.MethodInfo(k, name, argsCount) : IntPtr.Zero;
    }

    /// <summary>
    /// The game's compiled methods that the plug-in rewrites. Each block holds a prologue, the
    /// method's vanilla instructions round the patched value, and an epilogue, on a page of its own
    /// that is read and execute only, as code pages are. The game reads its patched values back
    /// from here, so a native patch shows in what it does.
    /// </summary>
    internal static class GameCode
    {
        private sealed class Method
        {
            public string Class, Name, Code;
            public int Args, ValueAt;
            public IntPtr Block, Info;
        }

        private const string Prologue = "48 83 EC 28 90 90 90 90 90 90 90 90 ";
        private const string Epilogue = " 90 90 48 83 C4 28 C3";

        // (assembly/class[/nested], method, argument count, vanilla bytes; '|' marks the value)
        private static readonly List<Method> methods = new()
        {
            M("Networking.Steam.dll/SteamLobbyService/<InitializeAsHost>d__3", "MoveNext", 0, "B9 | 04 00 00 00 E8 10 20 00 00"),
            M("Networking.EOS.dll/EOSLobbyService/<InitializeAsHost>d__24", "MoveNext", 0, "48 C7 44 24 68 | 04 00 00 00"),
            M("Networking.EOS.dll/EOSLobbyService", "CreateLobbyOptions", 0, "48 C7 43 08 | 04 00 00 00"),
            M("Networking.EOS.dll/EOSLobbySearcher", "GetSlotsAvailable", 1, "B9 | 04 00 00 00 2B C8"),
            M("Networking.EOS.dll/EOSLobbySearcher/<GetLobbies>d__8", "MoveNext", 0, "BE | 04 00 00 00 2B F0"),
            M("Runtime.dll/LobbyFiller", "LobbyHasPlacesLeft", 0, "83 F8 | 04 0F 9C C0"),
            M("Runtime.dll/LobbyFiller/<TryToFillSquad>d__5", "MoveNext", 0, "83 F8 | 04 0F 8D 20 01 00 00"),
            M("Runtime.dll/HostState", "OnApprovalCheck", 2, "83 F8 | 04 0F 8D 80 00 00 00"),
            M("Runtime.dll/HostState", "GetConnectionStatus", 1, "83 F8 | 04 0F 8D 40 00 00 00"),
            M("Runtime.dll/NetworkStateMachine", "IsServerFull", 0, "83 F8 | 04 0F 9D C0"),
            M("Runtime.dll/CapturePoint", "IncreaseCaptureTime", 1, "41 83 F8 01 | 74 05 0F 57 F6"),
            M("Runtime.dll/CapturePoint", "UpdateProgressOnOwner", 0, "83 F9 01 | 74 05 0F 57 F6"),
            M("Runtime.dll/CapturePoint", "GetRadiusForNumberOfPlayers", 0, "0F 2F C1 | 76 08 0F 28 C1 EB 03"),
            M("Runtime.dll/CapturePoint", "OnActiveVariantIndexChanged", 2, "0F 2F C8 | 76 08 0F 28 C8 EB 03"),
            M("Runtime.dll/SacrificePoint", "GetRadiusForNumberOfPlayers", 0, "0F 2F C1 | 76 08 0F 28 C1 EB 03"),
            M("Runtime.dll/SacrificePoint", "OnNetworkSpawn", 0, "0F 2F C8 | 76 08 0F 28 C8 EB 03"),
            M("Runtime.dll/StoreManager", "SetChoosingPlayersRpc", 1, "C7 87 90 01 00 00 | 00 00 F0 41"),
            M("Runtime.dll/StoreManager", "StartCountdown", 0, "C7 81 90 01 00 00 | 00 00 F0 41"),
            M("Runtime.dll/StoreManager/<HandleMultiplayerStoreSelection>d__82", "MoveNext", 0, "C7 87 90 01 00 00 | 00 00 F0 41"),
        };

        private static Method M(string cls, string name, int args, string code) =>
            new() { Class = cls, Name = name, Args = args, Code = code };

        internal static bool Has(string cls) => methods.Exists(m => m.Class == cls || m.Class.StartsWith(cls + "/"));

        internal static IntPtr MethodInfo(string cls, string name, int args)
        {
            var m = methods.Find(x => x.Class == cls && x.Name == name && x.Args == args);
            if (m == null) return IntPtr.Zero;
            if (m.Info == IntPtr.Zero) Load(m);
            return m.Info;
        }

        private static unsafe void Load(Method m)
        {
            string[] hex = (Prologue + m.Code + Epilogue).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var bytes = new List<byte>();
            foreach (var h in hex)
                if (h == "|") m.ValueAt = bytes.Count; else bytes.Add(Convert.ToByte(h, 16));
            m.Block = (IntPtr)NativeMemory.AlignedAlloc(4096, 4096);
            Marshal.Copy(bytes.ToArray(), 0, m.Block, bytes.Count);
            VirtualProtect(m.Block, 4096, PAGE_EXECUTE_READ, out _);
            m.Info = Marshal.AllocHGlobal(IntPtr.Size * 4);
            Marshal.WriteIntPtr(m.Info, m.Block);
        }

        private const uint PAGE_EXECUTE_READ = 0x20;

        [DllImport("kernel32.dll")]
        private static extern bool VirtualProtect(IntPtr address, nuint size, uint newProtect, out uint oldProtect);

        private static IntPtr Value(string cls, string name)
        {
            var m = methods.Find(x => x.Class == cls && x.Name == name);
            if (m.Info == IntPtr.Zero) Load(m);
            return m.Block + m.ValueAt;
        }

        /// <summary>The value a method compares with or stores, as its code holds it now.</summary>
        internal static int Int32(string cls, string name) => Marshal.ReadInt32(Value(cls, name));
        internal static sbyte Int8(string cls, string name) => (sbyte)Marshal.ReadByte(Value(cls, name));
        internal static float Single(string cls, string name) => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(Value(cls, name)));
        /// <summary>Whether the conditional jump at the value was turned into an unconditional one.</summary>
        internal static bool JumpsAlways(string cls, string name) => Marshal.ReadByte(Value(cls, name)) == 0xEB;
    }
}
