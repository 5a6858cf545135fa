using System.Runtime.InteropServices;

/// <summary>
/// The native VARIANT that the host passes: the type tag vt at 0, three reserved words, and the
/// value union at offset 8 under its native field names.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
unsafe struct tagVARIANT
{
    [FieldOffset(0)] public ushort vt;
    [FieldOffset(2)] public ushort wReserved1;
    [FieldOffset(4)] public ushort wReserved2;
    [FieldOffset(6)] public ushort wReserved3;
    [FieldOffset(8)] public short boolVal;
    [FieldOffset(8)] public sbyte cVal;
    [FieldOffset(8)] public byte bVal;
    [FieldOffset(8)] public short iVal;
    [FieldOffset(8)] public ushort uiVal;
    [FieldOffset(8)] public int lVal;
    [FieldOffset(8)] public uint ulVal;
    [FieldOffset(8)] public long llVal;
    [FieldOffset(8)] public ulong ullVal;
    [FieldOffset(8)] public int intVal;
    [FieldOffset(8)] public uint uintVal;
    [FieldOffset(8)] public float fltVal;
    [FieldOffset(8)] public double dblVal;
    [FieldOffset(8)] public double date;
    [FieldOffset(8)] public char* bstrVal;
}
