// Stand-in for the CertEnroll COM classes that Windows creates and Mono lacks (see README): managed
// classes that make a self-signed certificate with Mono.Security and keep it, with its private key,
// in a folder that stands for the machine store, where the netsh stand-in finds it.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Mono.Security.Authenticode;
using Mono.Security.X509;

namespace CERTENROLLLib
{
    public class CX500DistinguishedName : IX500DistinguishedName
    {
        internal string Name;

        public void Encode(string strName, X500NameFlags NameFlags = X500NameFlags.XCN_CERT_NAME_STR_NONE)
        {
            X501.FromString(strName);
            Name = strName;
        }
    }

    public class CX509PrivateKey
    {
        internal RSA Key;

        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }

        /// <summary>
        /// Uses only Length; Windows also applies the provider, machine context, key spec and
        /// export policy.
        /// </summary>
        public void Create()
        {
            Key = new RSACryptoServiceProvider(Length);
        }
    }

    public class CObjectId
    {
        internal string Name;

        /// <summary>
        /// Keeps just the name, where Windows resolves it to an algorithm OID.
        /// </summary>
        public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags, AlgorithmFlags AlgFlags, string strAlgorithmName)
        {
            Name = strAlgorithmName;
        }
    }

    public class CX509CertificateRequestCertificate : IX509CertificateRequest
    {
        internal CX509PrivateKey Key;
        internal byte[] Raw;

        public CX500DistinguishedName Subject { get; set; }
        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CObjectId HashAlgorithm { get; set; }

        /// <summary>
        /// Ignores context and template name, which Windows applies to the request.
        /// </summary>
        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName)
        {
            Key = pPrivateKey;
        }

        public void Encode()
        {
            var serial = Guid.NewGuid().ToByteArray();
            // A positive ASN.1 integer.
            serial[0] &= 0x7F;
            var builder = new X509CertificateBuilder(3)
            {
                SerialNumber = serial,
                SubjectName = Subject.Name,
                IssuerName = Issuer.Name,
                NotBefore = NotBefore.ToUniversalTime(),
                NotAfter = NotAfter.ToUniversalTime(),
                SubjectPublicKey = Key.Key,
                Hash = HashAlgorithm.Name
            };
            Raw = builder.Sign(Key.Key);
        }
    }

    public class CX509Enrollment : IX509Enrollment2
    {
        internal const string MachineStore = "certificates";

        private CX509CertificateRequestCertificate request;
        private byte[] installed;

        public string CertificateFriendlyName { get; set; }

        public void InitializeFromRequest(IX509CertificateRequest pRequest)
        {
            request = (CX509CertificateRequestCertificate)pRequest;
        }

        public string CreateRequest(EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64)
        {
            return ToText(request.Raw, Encoding);
        }

        // Stores the certificate as THUMBPRINT.cer and the request's private key as THUMBPRINT.pvk.
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword)
        {
            // Restrictions, encoding and password are ignored; Windows installs the response into
            // its certificate store rather than files.
            var raw = Convert.FromBase64String(string.Concat(strResponse.Split('\n').Where(line => !line.StartsWith("-----"))));
            var thumbprint = BitConverter.ToString(SHA1.Create().ComputeHash(raw)).Replace("-", "");
            Directory.CreateDirectory(MachineStore);
            File.WriteAllBytes(Path.Combine(MachineStore, thumbprint + ".cer"), raw);
            new PrivateKey { RSA = request.Key.Key }.Save(Path.Combine(MachineStore, thumbprint + ".pvk"));
            installed = raw;
        }

        public string this[EncodingType Encoding = EncodingType.XCN_CRYPT_STRING_BASE64]
        {
            get { return ToText(installed, Encoding); }
        }

        /// <summary>
        /// Other encodings throw here; Windows also accepts others, such as binary.
        /// </summary>
        private static string ToText(byte[] raw, EncodingType encoding)
        {
            var base64 = Convert.ToBase64String(raw, Base64FormattingOptions.InsertLineBreaks) + "\r\n";
            switch (encoding)
            {
                case EncodingType.XCN_CRYPT_STRING_BASE64HEADER:
                    return "-----BEGIN CERTIFICATE-----\r\n" + base64 + "-----END CERTIFICATE-----\r\n";
                case EncodingType.XCN_CRYPT_STRING_BASE64:
                    return base64;
                default:
                    throw new ArgumentException("Unsupported encoding " + encoding);
            }
        }
    }
}
