// Stand-in for the UID maker of rzdcxLib, an outside DICOM toolkit (a COM library that no package
// registry serves). It makes UIDs the way the DICOM standard gives for UIDs made from UUIDs:
// "2.25." followed by the decimal value of a new UUID, at most 44 characters.
using System;
using System.Globalization;
using System.Numerics;

namespace rzdcxLib
{
    public class DCXUID
    {
        public string CreateUID(UID_TYPE type)
        {
            BigInteger value = BigInteger.Parse("0" + Guid.NewGuid().ToString("N"), NumberStyles.HexNumber);
            return "2.25." + value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
