/*
 * Serves the web UI and forwards API calls over HttpListener. Start runs on a background task: it
 * normalizes the configured URL, ensures a self-signed certificate exists and is bound to the port
 * with netsh, and reserves the URL. It then accepts requests and queues each one to the thread
 * pool. ProcessRequest redirects plain HTTP to HTTPS, answers OPTIONS, sends paths containing
 * /Api.ashx/ to RestApiHandler and serves flat file names from ./Web. Stop aborts the listener,
 * which ends the accept loop.
 */
using Megatrace.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using CERTENROLLLib;

namespace Fensania.LogpadService
{
    public class SimpleWebServer
    {
        /// <summary>
        /// Both are set in Start before the listener starts; LocalPath is the URL path without its
        /// trailing slash.
        /// </summary>
        private Uri LogpadURL;
        private string LocalPath;
        private HttpListener listener = new HttpListener();

        public SimpleWebServer()
        {
        }

        void AllowOriginWildcard(HttpListenerResponse response)
        {
            //Allow requests from any origin
            response.Headers["Access-Control-Allow-Origin"] = "*";
            // These headers are added to every response, including redirects and errors, because
            // this runs first.
            response.Headers["Access-Control-Allow-Methods"] = "GET, POST, DELETE, PUT, OPTIONS";
            response.Headers["Access-Control-Allow-Headers"] = "Content-Type, Authorization, Accept, X-Requested-With";
        }

        bool RedirectToSecureConnection(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!request.IsSecureConnection)
            {
                response.Redirect(request.Url.ToString().Replace("http://", "https://"));
                return true;
            }
            return false;
        }

        void ProcessRequest(HttpListenerContext context)
        {
            try
            {
                AllowOriginWildcard(context.Response);

                if (RedirectToSecureConnection(context.Request, context.Response))
                {
                    return;
                }

                // Preflight requests get only the CORS headers and an empty 200 body once the
                // finally block closes the stream.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    context.Response.Headers["Allow"] = "OPTIONS, GET, POST, DELETE";
                    return;
                }

                var localPath = context.Request.Url.LocalPath;
                // Strips the configured path: with LocalPath "/logpad", "/logpad/app.js" becomes
                // "/app.js"; with a root URL, LocalPath is "" and nothing changes.
                if (localPath.StartsWith(LocalPath))
                {
                    localPath = localPath.Substring(LocalPath.Length);
                }

                if (localPath == "")
                {
                    localPath = "/";
                }

                Log.Info("Request: {0}", localPath);

                // Any path containing this segment goes to the API handler, which writes the
                // response itself.
                if (localPath.Contains("/Api.ashx/"))
                {
                    RestApiHandler.ProcessRequest(context);
                    return;
                }

                if (localPath == "/")
                {
                    // Relative redirect, which the browser resolves against the request URL.
                    context.Response.Redirect("index.html");
                    return;
                }

                if (localPath.StartsWith("/"))
                {
                    localPath = localPath.Substring(1);
                }

                // Only flat file names pass: "/css/site.css" becomes "css/site.css" and is
                // rejected, so static files must sit directly in ./Web. The exception ends up as a
                // 500.
                if (localPath.Contains("..") || localPath.Contains("/") || localPath.Contains("\\"))
                {
                    throw new ArgumentException("Invalid resource");
                }

                var resourcePath = Path.GetFileName(localPath);
                var fullPath = "./Web/" + resourcePath;

                // A missing file gets a 404 with an empty body.
                if (!File.Exists(fullPath))
                {
                    context.Response.StatusCode = 404;
                    return;
                }

                var bytes = File.ReadAllBytes(fullPath);
                // Only .js files are gzipped, freshly on each request; no Content-Type header is
                // set for any file.
                if (fullPath.EndsWith(".js"))
                {
                    var compressed = new MemoryStream();
                    using (var zipStream = new GZipStream(compressed, CompressionMode.Compress))
                    {
                        zipStream.Write(bytes, 0, bytes.Length);
                    }
                    // Disposing the GZipStream also closes the MemoryStream, but ToArray still
                    // returns its bytes after that.
                    bytes = compressed.ToArray();
                    context.Response.Headers["Content-Encoding"] = "gzip";
                }
                context.Response.StatusCode = 200;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);

                context.Response.OutputStream.Flush();
            }
            catch (Exception ex)
            {
                // Throws once the headers were sent or the response was closed; the client then
                // keeps what it got.
                try
                {
                    context.Response.StatusCode = 500;
                }
                catch (InvalidOperationException)
                {
                }
                Log.Error(ex, "Error handling response");
            }
            finally
            {
                // Closing the output stream completes the response on every path, including API
                // calls, redirects and errors.
                context.Response.OutputStream.Close();
            }
        }

        /// <summary>
        /// Splits at the first space into program and arguments; for example, "netsh http delete
        /// sslcert ..." runs netsh with "http delete sslcert ...". Standard output is logged line
        /// by line until it ends, then the process is awaited. Any failure is only logged.
        /// </summary>
        void RunCommand(string commandString)
        {
            try
            {
                Log.Info("Running: " + commandString);
                var space = commandString.IndexOf(' ');
                string command, args;
                if (space < 0)
                {
                    command = commandString;
                    args = "";
                }
                else
                {
                    command = commandString.Substring(0, space);
                    args = commandString.Substring(space + 1);
                }
                var psi = new ProcessStartInfo(command, args) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using (var process = Process.Start(psi))
                {
                    while (!process.StandardOutput.EndOfStream)
                    {
                        var line = process.StandardOutput.ReadLine();
                        Log.Debug(">" + line);
                    }
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error running " + commandString);
            }
        }

        /// <summary>
        /// Creates a self-signed machine certificate, installs it in the machine store and writes
        /// its PEM form to certificate.cer. Errors are logged only.
        /// </summary>
        void InstallCertificate()
        {
            try
            {
                Log.Info("Installing new certificate");
                var certificateName = "FensaNia Sample Certificate";

                var dn = new CX500DistinguishedName();
                dn.Encode("CN=" + certificateName);

                // Machine-context 2048-bit signature key from the named cryptographic provider,
                // with plaintext export allowed.
                var key = new CX509PrivateKey();
                key.ProviderName = "Microsoft Base Cryptographic Provider v1.0";
                key.MachineContext = true;
                key.Length = 2048;
                key.KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
                key.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
                key.Create();

                // Object ID for SHA256, used as the certificate's signature hash.
                var hashobj = new CObjectId();
                hashobj.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
                    ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                    AlgorithmFlags.AlgorithmFlagsNone, "SHA256");

                var cert = new CX509CertificateRequestCertificate();
                cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, key, "");

                // Using the same name as subject and issuer makes the certificate self-signed.
                cert.Subject = dn;
                cert.Issuer = dn;
                // Valid from the current local time for 50 years.
                cert.NotBefore = DateTime.Now;
                cert.NotAfter = DateTime.Now.AddYears(50);
                cert.HashAlgorithm = hashobj;
                cert.Encode();

                var enrollment = new CX509Enrollment();
                enrollment.InitializeFromRequest(cert);
                enrollment.CertificateFriendlyName = certificateName;

                // The request text of a request-certificate is already a signed certificate, so
                // installing it as the response places it in the machine store.
                var csr = enrollment.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);

                enrollment.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedCertificate, csr, EncodingType.XCN_CRYPT_STRING_BASE64, ""); // no password
                var x509 = enrollment[EncodingType.XCN_CRYPT_STRING_BASE64HEADER];
                File.WriteAllText("certificate.cer", x509);

                Log.Info("Certificate installed, public key saved");
            }
            catch (Exception e)
            {
                Log.Error(e, "Failed to install sample certificate");
            }
        }

        /// <summary>
        /// Reuses certificate.cer across restarts and creates a new certificate only when the file
        /// is absent. If the file is still missing, loading it below throws and the catch logs the
        /// error, so no binding is made.
        /// </summary>
        void InitializeCertificate()
        {
            try
            {
                if (!File.Exists("certificate.cer"))
                {
                    InstallCertificate();
                }
                if (!File.Exists("certificate.cer"))
                {
                    Log.Error("Cannot initialize the certificate. Please do it manually");
                }

                var publicKey = new X509Certificate2("certificate.cer");
                // The assembly's GuidAttribute value, wrapped in braces, becomes the appid that
                // netsh records for the binding.
                var guidAttribute = (GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(GuidAttribute));
                string appGuid = "{" + guidAttribute.Value + "}";
                var thumb = publicKey.Thumbprint;

                var removeCommand = string.Format("netsh http delete sslcert ipport=0.0.0.0:{0}", LogpadURL.Port);
                var addCommand = string.Format("netsh http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={2}", LogpadURL.Port, thumb, appGuid);
                RunCommand(removeCommand);
                RunCommand(addCommand);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error initializing certificate");
            }
        }

        /// <summary>
        /// Runs on a thread-pool task so the caller, such as OnStart, returns at once; errors here
        /// are logged, not thrown.
        /// </summary>
        public void Start()
        {
            Task.Run(() =>
            {
                try
                {
                    var schemeHost = ServerSettings.Url;
                    if (!schemeHost.EndsWith("/")) schemeHost += "/";
                    LogpadURL = new Uri(schemeHost);
                    LocalPath = LogpadURL.LocalPath;
                    if (LocalPath.EndsWith("/")) LocalPath = LocalPath.Substring(0, LocalPath.Length - 1);
                    Log.Debug("Local path={0}", LocalPath);

                    // Plain HTTP only triggers a warning; start-up continues.
                    if (LogpadURL.Scheme != "https")
                    {
                        Log.Error("only secure connection is supported. Program might not work properly");
                    }

                    InitializeCertificate();

                    // Reserves the URL for the listener through netsh, using the same prefix that
                    // is registered next.
                    RunCommand(string.Format("netsh.exe http add urlacl url={0} sddl=D:(A;;GX;;;S-1-1-0)", LogpadURL));

                    listener.Prefixes.Add(LogpadURL.ToString());
                    listener.Start();

                    Log.Info("Web server initialized on {0}", LogpadURL);

                    // GetContext blocks until a request arrives; handing each request to the
                    // thread pool lets the loop accept the next one at once.
                    while (listener.IsListening)
                    {
                        var ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(state => ProcessRequest((HttpListenerContext)state), ctx);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "web server error");
                }
            });
        }

        public void Stop()
        {
            // Abort discards queued requests and makes the blocked GetContext throw, which ends
            // the loop through its catch and logs it as an error.
            listener.Abort();
        }
    }
}
