/*
 * Restriction bits for InstallResponse: 1, 2 and 4 are separate bits that can be OR'd together,
 * and AllowNone is 0.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.InstallResponseRestrictionFlags")]
    public enum InstallResponseRestrictionFlags
    {
        AllowNone,
        AllowNoOutstandingRequest,
        AllowUntrustedCertificate,
        AllowUntrustedRoot = 4
    }
}
