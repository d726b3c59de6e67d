/*
 * COM view of an X.500 name; the web server encodes a "CN=" string through it and uses the result
 * as both certificate subject and issuer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [Guid("728AB303-217D-11DA-B2A4-000E7BBB2B09")]
    [ComImport]
    [TypeIdentifier]
    public interface IX500DistinguishedName
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        void Encode([In][MarshalAs(UnmanagedType.BStr)] string strName, [In] X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE);
    }
}
