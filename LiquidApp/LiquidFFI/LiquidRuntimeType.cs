/*
 * Tagged value for native interop: the tag names the runtime type, from Custom through Bool,
 * numeric kinds, Char and String. The union's single field, at offset 0, is a C string pointer
 * named custom.
 */
using System.Runtime.InteropServices;

namespace LiquidFFI;

public struct LiquidRuntimeType
{
    public LiquidRuntimeType_Tag tag;
    public _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public _Anonymous_e__Struct Anonymous;

        public unsafe struct _Anonymous_e__Struct
        {
            public sbyte* custom;
        }
    }
}

public enum LiquidRuntimeType_Tag
{
    LiquidRuntimeType_Custom = 0,
    LiquidRuntimeType_Bool = 1,
    LiquidRuntimeType_F32 = 2,
    LiquidRuntimeType_I8 = 3,
    LiquidRuntimeType_I32 = 4,
    LiquidRuntimeType_U8 = 5,
    LiquidRuntimeType_U32 = 6,
    LiquidRuntimeType_Char = 7,
    LiquidRuntimeType_String = 8,
}
