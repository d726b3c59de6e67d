/*
 * Embedded interop enum whose single zero member is the default flag for encoding names.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X500NameFlags")]
    public enum X500NameFlags
    {
        XCN_CERT_NAME_STR_NONE = 0
    }
}
