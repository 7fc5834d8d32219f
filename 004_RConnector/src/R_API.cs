/// <summary>
/// Opaque 488-byte block whose layout matches a native API table.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 488)]
struct R_API
{
	long data;
};
