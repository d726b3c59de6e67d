/*
 * Memberless embedded COM interface through which the enrollment class receives a request.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [Guid("728AB341-217D-11DA-B2A4-000E7BBB2B09")]
    [ComImport]
    [TypeIdentifier]
    public interface IX509CertificateRequest
    {
    }
}
