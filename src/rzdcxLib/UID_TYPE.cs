/*
 * Names the kinds of DICOM UID for COM interop; the explicit integer values, not the declaration
 * order, identify each kind.
 */
namespace rzdcxLib
{
    using System;
    using System.Runtime.InteropServices;

    [Guid("17065994-85b5-4d8d-adc5-8402d27ee5c8"), TypeLibType(0x10c0), TypeIdentifier]
    public enum UID_TYPE
    {
        UID_TYPE_INSTANCE = 3,
        UID_TYPE_MPPS = 5,
        UID_TYPE_OTHER = 0,
        UID_TYPE_SCM_TRANSACTION = 4,
        UID_TYPE_SERIES = 2,
        UID_TYPE_STUDY = 1
    }
}
