/*
 * Flag and mask values for virtual disk access, attach and create calls; the two [Flags] enums are
 * meant to be combined with bitwise OR.
 */
using System;

namespace Medo.IO
{
    public enum VirtualDiskAccessMask : int
    {
        GetInfo = 0x00080000,
        ReadDetachGetInfo = 0x000D0000,
        All = 0x003F0000,
    };

    [Flags]
    public enum VirtualDiskAttachOptions : int
    {
        None = 0,
        ReadOnly = 1,
        NoDriveLetter = 2,
        PermanentLifetime = 4,
        NoLocalHost = 8,
    };

    [Flags]
    public enum VirtualDiskCreateOptions : int
    {
        None = 0,
        FullPhysicalAllocation = 1,
    };
}
