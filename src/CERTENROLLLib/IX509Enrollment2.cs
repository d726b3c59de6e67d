/*
 * Enrollment interface that the web server drives in this order: InitializeFromRequest, set the
 * friendly name, CreateRequest, InstallResponse with that same request text, then read the
 * certificate through the indexer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CERTENROLLLib
{
    [Guid("728AB350-217D-11DA-B2A4-000E7BBB2B09")]
    [ComImport]
    [TypeIdentifier]
    public interface IX509Enrollment2 : IX509Enrollment
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743810)]
        void InitializeFromRequest([In][MarshalAs(UnmanagedType.Interface)] IX509CertificateRequest pRequest);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743811)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string CreateRequest([In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64);

        /// <summary>
        /// Restrictions combines InstallResponseRestrictionFlags bits; strResponse is parsed in the
        /// given Encoding, and the server passes an empty strPassword.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743813)]
        void InstallResponse([In] InstallResponseRestrictionFlags Restrictions, [In][MarshalAs(UnmanagedType.BStr)] string strResponse, [In] EncodingType Encoding, [In][MarshalAs(UnmanagedType.BStr)] string strPassword);

        /// <summary>
        /// IndexerName exposes the COM Certificate property as a C# indexer keyed by encoding, so
        /// the server reads it as enrollment[encoding].
        /// </summary>
        [IndexerName("Certificate")]
        [DispId(1610743823)]
        string this[[In] EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64]
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1610743823)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Getter and setter share one DispId because they are the get and put sides of a single
        /// COM property.
        /// </summary>
        [DispId(1610743825)]
        string CertificateFriendlyName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1610743825)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1610743825)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}
