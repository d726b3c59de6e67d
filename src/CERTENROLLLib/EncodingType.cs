/*
 * CertEnroll string encodings for request and certificate text; the web server uses plain Base64
 * to create and install a request and header-wrapped Base64 to save the certificate.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.EncodingType")]
    public enum EncodingType
    {
        XCN_CRYPT_STRING_BASE64HEADER,
        XCN_CRYPT_STRING_BASE64,
        XCN_CRYPT_STRING_BINARY,
        XCN_CRYPT_STRING_BASE64REQUESTHEADER,
        XCN_CRYPT_STRING_HEX,
        XCN_CRYPT_STRING_HEXASCII,
        XCN_CRYPT_STRING_BASE64_ANY = 6,
        XCN_CRYPT_STRING_ANY,
        XCN_CRYPT_STRING_HEX_ANY = 8,
        XCN_CRYPT_STRING_BASE64X509CRLHEADER = 9,
        XCN_CRYPT_STRING_HEXADDR = 10,
        XCN_CRYPT_STRING_HEXASCIIADDR = 11,
        XCN_CRYPT_STRING_HEXRAW = 12,
        XCN_CRYPT_STRING_BASE64URI = 13,
        /// <summary>
        /// These last values are single bits, 2^27 to 2^31 (the sign bit of int), meant to be
        /// combined with one format from 0 to 13.
        /// </summary>
        XCN_CRYPT_STRING_PERCENTESCAPE = 134217728,
        XCN_CRYPT_STRING_HASHDATA = 268435456,
        XCN_CRYPT_STRING_STRICT = 536870912,
        XCN_CRYPT_STRING_NOCRLF = 1073741824,
        XCN_CRYPT_STRING_NOCR = -2147483648
    }
}
