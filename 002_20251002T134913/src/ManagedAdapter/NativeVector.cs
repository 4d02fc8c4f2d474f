/*
 * Copy and destroy helpers for a 24-byte native struct layout. Both go through NativeModule.Tidy,
 * and copying then fills target from source with NativeModule.Assign.
 */
#pragma warning disable 1591

namespace std
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Size=24), NativeCppClass]
    [UnsafeValueType]
    internal struct NativeVector
    {
        // --- Constructors and destructors ---

        [SpecialName]
        public static unsafe void CopyConstruct(NativeVector* target, NativeVector* source)
        {
            *(int*)((byte*)target + 16) = 0;
            *(int*)((byte*)target + 20) = 0;
            // Runs after the 32-bit values at byte offsets 16 and 20 have been set to zero. Tidy
            // therefore sees zeros there instead of whatever the memory held.
            NativeModule.Tidy(target, false, 0u);
            NativeModule.Assign(target, source, 0u, uint.MaxValue);
        }

        [SpecialName]
        public static unsafe void Destruct(NativeVector* target)
        {
            NativeModule.Tidy(target, true, 0u);
        }
    }
}
