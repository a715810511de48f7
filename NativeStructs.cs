using System.Runtime.InteropServices;

// The native structs that Module1 reaches by raw offsets; each is opaque, with the size that
// what is written into it needs on 64 bits.
[StructLayout(LayoutKind.Sequential, Size = 120)]
internal struct flickrEngine { }

[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct FKContact { }

[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct FKUploadLimit { }

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct flickrAlbum { }

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct flickrPhoto { }

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct flickrPhotoInfo { }

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct flickrPhotoBriefInfo { }

[StructLayout(LayoutKind.Sequential, Size = 44)]
internal struct flickrComment { }

// A Windows critical section, with room for this platform's pthread mutex (x86 and Arm).
[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct _RTL_CRITICAL_SECTION { }

[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct CSocialCritSec { }

// Holds the CSocialCritSec* that EnterAutoLock keeps.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CSocialAutoLock { }
