/*
 * Handles REST API calls: it parses the Authorization header, lets ApiManager produce a result and
 * writes it as gzip-compressed JSON, or maps a thrown exception to an HTTP status with a
 * plain-text message. Each log line carries the timing and the caller's address, method and URL.
 * The response stream is left open here; SimpleWebServer closes it after this returns.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Megatrace.LogpadServer;
using Megatrace.Logging;
using Newtonsoft.Json;

namespace Fensania.LogpadService
{
    public class RestApiHandler
    {
        public static void ProcessRequest(HttpListenerContext context)
        {
            // Start time for the durations logged on success and on each error path.
            var started = DateTime.UtcNow;

            var requestInfo = context.Request.UserHostAddress + ": " + context.Request.HttpMethod + " " + context.Request.RawUrl;

            try
            {
                // Built inside the try, so a header that fails to parse is answered like any other
                // error.
                var userAuth = new UserAuth(context.Request.Headers["Authorization"]);
                requestInfo = $"[{userAuth}] " + requestInfo;

                Log.Debug("WebServer.Api: {0} [{1}]", requestInfo, userAuth);

                // The type of the returned object decides the body format in Respond.
                var responseData = ApiManager.ProcessRequest(userAuth, context);

                Log.Info("WebServer.Api: {0} [{1}] in {2}", requestInfo, userAuth, DateTime.UtcNow - started);

                RespondOK(context.Response, responseData);
            }
            catch (ArgumentException argumentException)
            {
                // Catch order matters: ArgumentException and its subclasses become 400,
                // UnauthorizedAccessException becomes 401, and anything else becomes 500, each
                // with the exception message as the body.
                Log.Error(argumentException, "WebServer.Api (user error): {0} in {1}", requestInfo, DateTime.UtcNow - started);
                RespondBadRequest(context.Response, argumentException);
            }
            catch (UnauthorizedAccessException authException)
            {
                Log.Error(authException, "WebServer.Api (auth error): {0} in {1}", requestInfo, DateTime.UtcNow - started);
                RespondAuthError(context.Response, authException);
            }
            catch (Exception processException)
            {
                Log.Error(processException, "WebServer.Api (server error): {0} in {1}", requestInfo, DateTime.UtcNow - started);
                RespondInternalServerError(context.Response, processException);
            }
        }

        public static void RespondOK(HttpListenerResponse response, object data)
        {
            Respond(response, data, HttpStatusCode.OK);
        }

        public static void RespondBadRequest(HttpListenerResponse response, ArgumentException exception)
        {
            RespondError(response, exception.Message, HttpStatusCode.BadRequest);
        }

        public static void RespondInternalServerError(HttpListenerResponse response, Exception exception)
        {
            RespondError(response, exception.Message, HttpStatusCode.InternalServerError);
        }

        public static void RespondAuthError(HttpListenerResponse response, UnauthorizedAccessException exception)
        {
            RespondError(response, exception.Message, HttpStatusCode.Unauthorized);
        }

        /// <summary>
        /// The message is sent as UTF-8 text with Content-Length set to its byte count; for
        /// example, "Bad id" gives 6.
        /// </summary>
        public static void RespondError(HttpListenerResponse response, string errorMessage, HttpStatusCode status)
        {
            response.StatusCode = (int)status;
            var errorBytes = Encoding.UTF8.GetBytes(errorMessage);
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = errorBytes.Length;
            response.OutputStream.Write(errorBytes, 0, errorBytes.Length);
            response.OutputStream.Flush();
        }

        /// <summary>
        /// A null result sends only the status with an empty body; a byte array is taken as ready
        /// JSON bytes, and any other object is first serialized with Json.NET.
        /// </summary>
        public static void Respond(HttpListenerResponse response, object data, HttpStatusCode status)
        {
            response.StatusCode = (int)status;
            if (data == null)
            {
                response.ContentLength64 = 0;
                return;
            }

            if (data is byte[] dataBytes)
            {
                // The GZipStream must be closed before ToArray so it writes its final block;
                // leaveOpen keeps the MemoryStream usable after that.
                var compressed = new MemoryStream();
                compressed.SetLength(0);
                var zipStream = new GZipStream(compressed, CompressionMode.Compress, true);
                zipStream.Write(dataBytes, 0, dataBytes.Length);
                zipStream.Close();

                dataBytes = compressed.ToArray();

                response.ContentType = "application/json; charset=utf-8";
                // Content-Length is the compressed size, matching the gzip Content-Encoding
                // header.
                response.ContentLength64 = dataBytes.Length;
                response.Headers["Content-Encoding"] = "gzip";
                response.OutputStream.Write(dataBytes, 0, dataBytes.Length);
                response.OutputStream.Flush();
            }
            else
            {
                // Serialized to JSON, encoded as UTF-8 and compressed the same way as the
                // byte-array branch.
                var result = JsonConvert.SerializeObject(data);
                var resultBytes = Encoding.UTF8.GetBytes(result);

                var compressed = new MemoryStream();
                compressed.SetLength(0);
                var zipStream = new GZipStream(compressed, CompressionMode.Compress, true);
                zipStream.Write(resultBytes, 0, resultBytes.Length);
                zipStream.Close();

                resultBytes = compressed.ToArray();

                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = resultBytes.Length;
                response.Headers["Content-Encoding"] = "gzip";
                response.OutputStream.Write(resultBytes, 0, resultBytes.Length);
                response.OutputStream.Flush();
            }
        }
    }
}
