/*
 * Declares empty structs with fixed sizes, so unsafe code can put them on the stack, take their
 * addresses and pass pointers to Module functions. Their fields stay native.
 */
using System.Runtime.InteropServices;

// Native types that Module.cs only reaches through pointers: opaque blocks of their native size.

[StructLayout(LayoutKind.Sequential, Size = 16)] struct _GUID { }
[StructLayout(LayoutKind.Sequential, Size = 24)] struct _RTL_CRITICAL_SECTION { }
[StructLayout(LayoutKind.Sequential, Size = 16)] struct _s__ThrowInfo { }

namespace ATL
{
	[StructLayout(LayoutKind.Sequential, Size = 24)] struct CComCriticalSection { }
}

namespace HeadingForTomorrow
{
	[StructLayout(LayoutKind.Sequential, Size = 12)] struct CoppManager { }
	/// <summary>
	/// Has no Size, so it gets the default size of an empty C# struct, one byte, and only serves as
	/// a pointer target.
	/// </summary>
	struct CryptoHelper { }
}

namespace WallsOfJericho
{
	/// <summary>
	/// Four bytes, matching Program.Validate, which reads this whole block as one 32-bit pointer to
	/// a Certificate.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)] struct CertificateValidator { }
	[StructLayout(LayoutKind.Sequential, Size = 12)] struct Certificate { }
	[StructLayout(LayoutKind.Sequential, Size = 16)] struct Data { }
	[StructLayout(LayoutKind.Sequential, Size = 8)] struct Signature { }
	[StructLayout(LayoutKind.Sequential, Size = 4)] struct SignedInfo { }
	[StructLayout(LayoutKind.Sequential, Size = 1)] struct KeyInfo { }
	[StructLayout(LayoutKind.Sequential, Size = 1)] struct PublicKey { }
	[StructLayout(LayoutKind.Sequential, Size = 1)] struct Features { }
	[StructLayout(LayoutKind.Sequential, Size = 1)] struct KeyUsage { }
	[StructLayout(LayoutKind.Sequential, Size = 1)] struct Reference { }
}
