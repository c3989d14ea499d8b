/*
 * Answers HTTP requests by routing each one to a REST service chosen by the first path segment,
 * then writing the service's string result back with a wildcard CORS origin. HandleGetRequest
 * answers OPTIONS preflights directly. For other requests, VerifyAndHandleRequest takes the path
 * from the raw URL or from a POST body and drops "s-" commands for services other than "secure".
 * HandleServiceRequest then calls the service, retries once on CommunicationException and wraps
 * JSONP callbacks. WriteSuccess picks the output form from the result's prefix. Both service
 * fields are static, so each construction replaces them for every instance and for the static
 * HandleServiceRequest.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.Text;

using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Service.Intranet.SecureHttp {
    public class SecureHttpServer: LeanHttpServer {
        /// <summary>
        /// Serves the name "secure"; DoWebGet checks it before the dictionary, so a "secure" key in
        /// _services is never reached.
        /// </summary>
        private static IRestService _secureRestService;
        /// <summary>
        /// Other services by name; when null, only "secure" resolves.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, IRestService> _services;

        public SecureHttpServer(int port, IRestService secureRestService, System.Collections.Generic.Dictionary<string, IRestService> services) : base(port) 
        {
            _secureRestService = secureRestService;
            _services = services;
        }

        /// <summary>
        /// OPTIONS requests end after the preflight headers; every other method, POST included,
        /// goes through the same lookup.
        /// </summary>
        public override void HandleGetRequest(HttpListenerContext context) 
        {
            if (DoCORSOptions(context)) {
                return;
            }
            string result = VerifyAndHandleRequest(context);
            // HttpListenerResponse starts at 200, so a 200 here means no handler set an error
            // status. The request was aborted, its service is unknown, or the service returned
            // null or empty, and it becomes a 400 without a body.
            if (String.IsNullOrEmpty(result)) {
                        if (context.Response.StatusCode == 200) {
                            WriteFailure(context);
                        }
                        return;
                    }
                    WriteSuccess(context, result);
                }

                /// <summary>
                /// Result forms are checked in this order. "binary:&lt;content
                /// type&gt;:&lt;base64&gt;" is decoded and written as bytes, and
                /// "direct:&lt;html&gt;" has its prefix stripped. Anything containing ("close")
                /// writes no body and sets no headers. Everything else is written verbatim as UTF-8
                /// HTML.
                /// </summary>
                private static void WriteSuccess(HttpListenerContext context, string result) 
                {
                    if (result.StartsWith("binary:", StringComparison.Ordinal)) {
                        // Example: in "binary:image/png:AAAA" the second colon is at 16, so pos is
                        // 17 and the content type is Substring(7, 9) = "image/png". Without a
                        // second colon, pos is 0 and Substring throws.
                        int pos = result.IndexOf(':', "binary:".Length) + 1;
                        string contentType = result.Substring("binary:".Length, pos - "binary:".Length - 1);
                        StreamWriter writer = WriteSuccessHeaders(context, contentType);
                        writer.Flush();
                        byte[] output = Convert.FromBase64String(result.Substring(pos));
                        context.Response.OutputStream.Write(output, 0, output.Length);
                    } else if (result.StartsWith("direct:", StringComparison.Ordinal)) {
                        int pos = "direct:".Length;
                        StreamWriter writer = WriteSuccessHeaders(context, "text/html; charset=utf-8");
                        writer.Write(result.Substring(pos));
                        writer.Flush();
                    } else if (result.Contains("(\"close\")")) {
                        //do nothing
                    } else {
                        StreamWriter writer = WriteSuccessHeaders(context, "text/html; charset=utf-8");
                        writer.Write(result);
                        writer.Flush();
                    }
                }

                /// <summary>
                /// Turns failures into a written error response and returns null, so
                /// HandleGetRequest sees a non-200 status and adds nothing. HttpException keeps its
                /// own code, TimeoutException becomes 504, and anything else is logged and becomes
                /// 500.
                /// </summary>
                private static string VerifyAndHandleRequest(HttpListenerContext context) {
                    string result = null;
                    try {
                        // Substring(1) drops the leading slash, so "/secure/json" becomes
                        // "secure/json"; a POST to "/post" replaces this with its body.
                        string url = ExtractUrlFromPost(context, context.Request.RawUrl.Substring(1));
                        if (!AbortRequest(url)) {
                            result = HandleServiceRequest(url);
                        }
                    } catch (System.Web.HttpException exc) {
                        WriteFailureFromWebGet(context, exc);
                    } catch (TimeoutException) {
                        WriteFailureFromWebGet(context, new System.Web.HttpException(504, "session expired"));
                    } catch (Exception e) {
                        Log<SecureHttpServer>.Error(CultureInfo.InvariantCulture, "Exception in HandleGetRequest(): " + e.ToString());
                        WriteFailureFromWebGet(context, new System.Web.HttpException(500, "unknown error"));
                    }
                    return result;
                }

                /// <summary>
                /// Only a POST whose raw URL is exactly "/post" is read. Its body holds the path,
                /// so "/secure/json" becomes "secure/json"; an empty body stays empty and later
                /// finds no service. Disposing the reader also disposes the request input stream.
                /// </summary>
                private static string ExtractUrlFromPost(HttpListenerContext context, string url) {
                    HttpListenerRequest req = context.Request;
                    if (req.HttpMethod == "POST" && req.RawUrl == "/post") {
                        using (StreamReader reader = new StreamReader(req.InputStream, req.ContentEncoding)) {
                            url = reader.ReadToEnd(); // '/serviceName/json'
                            if (!String.IsNullOrEmpty(url)) {
                                url = url.Substring(1);
                            }
                        }
                    }
                    return url;
                }

                /// <summary>
                /// Returns true only for an "s-" command under a service other than "secure".
                /// Example: "other/s-x" has its slash at 5 and "s-" at 6, so "other" aborts.
                /// "SECURE/s-x" is lowercased and passes, and paths with no slash or a leading
                /// slash never abort.
                /// </summary>
                internal static bool AbortRequest(string url) {
                    // /secure/ status requests are allowed without opening a secure connection
                    bool abort = false;
                    int striche = url.IndexOf("/", StringComparison.Ordinal);
                    if (striche > 0 && url.Length >= striche + 3 && url.Substring(striche + 1, 2) == "s-") {
                        abort = !url.Substring(0, striche).ToLowerInvariant().Equals("secure");
                    }
                    return abort;
                }

                /// <summary>
                /// Any OPTIONS request gets a 200 with a wildcard origin and returns true, so no
                /// service is called; a Max-Age of 1728000 seconds lets browsers cache the
                /// preflight for 20 days.
                /// </summary>
                private static bool DoCORSOptions(HttpListenerContext context) {
                    HttpListenerResponse resp = context.Response;
                    if (context.Request.HttpMethod == "OPTIONS") {
                        // Access-Control-Allow-Origin needed for using the intranet JSON interface (i.e. running xbasicweb from USB stick locally)
                        resp.StatusCode = 200;
                        resp.AppendHeader("Access-Control-Allow-Origin", "*");
                        resp.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, X-Requested-With");
                        resp.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                        resp.AddHeader("Access-Control-Max-Age", "1728000");
                        return true;
                    }
                    return false;
                }

                /// <summary>
                /// Status, content type and the CORS header are set before the writer exists,
                /// because HttpListener sends headers with the first body bytes. Callers flush the
                /// returned writer but do not dispose it.
                /// </summary>
                private static StreamWriter WriteSuccessHeaders(HttpListenerContext httpListenerContext, string contentType) {
                    httpListenerContext.Response.StatusCode = 200;
                    httpListenerContext.Response.ContentType = contentType;
                    httpListenerContext.Response.AppendHeader("Access-Control-Allow-Origin", "*");
                    return new StreamWriter(httpListenerContext.Response.OutputStream);
                }

                /// <summary>
                /// Answers 400 with the CORS header and no body; used only when there is no result
                /// and no earlier error status.
                /// </summary>
                private static void WriteFailure(HttpListenerContext httpListenerContext) {
                    httpListenerContext.Response.StatusCode = 400;
                    httpListenerContext.Response.StatusDescription = "Bad Request";
                    httpListenerContext.Response.AppendHeader("Access-Control-Allow-Origin", "*");
                }
                /// <summary>
                /// Encoding.ASCII turns non-ASCII message characters into '?'. ContentLength64 is
                /// set to the buffer length before writing, and the status comes from the
                /// exception, e.g. 504 for a timeout.
                /// </summary>
                private static void WriteFailureFromWebGet(HttpListenerContext context, System.Web.HttpException exc) {
                    byte[] buffer = Encoding.ASCII.GetBytes("Serverfehler " + exc.Message);
                    HttpListenerResponse resp = context.Response;

                    resp.AppendHeader("Access-Control-Allow-Origin", "*");
                    resp.ContentLength64 = buffer.Length;
                    resp.StatusCode = exc.GetHttpCode();
                    resp.StatusDescription = "";
                    resp.ProtocolVersion = new Version("1.1");
                    resp.KeepAlive = false;
                    resp.OutputStream.Write(buffer, 0, buffer.Length);
                }

                /// <summary>
                /// Splits at the first slash into a lowercased service name and a command that
                /// keeps its leading slash; with no slash, or a slash at 0, it returns null.
                /// Example: "secure/json/x?callback=cb&amp;_=1" gives the service "secure", and the
                /// callback step yields the command "/json/x" and the callback "cb", so a result R
                /// becomes "cb(R);".
                /// </summary>
                public static string HandleServiceRequest(string url) 
                {
                    Log<SecureHttpServer>.Debug(CultureInfo.InvariantCulture, "HandleServiceRequest: " + url);
                    string result = null;

                    int striche = url.IndexOf("/", StringComparison.Ordinal);
                    if (striche > 0) {
                        string serviceName = url.Substring(0, striche).ToLowerInvariant();
                        string command = url.Substring(striche);
                        string callback = null;

                        // extract 'callback' param
                        striche = command.IndexOf("callback=", StringComparison.Ordinal);
                        if (striche > 0) {
                            callback = command.Substring(striche + 9);
                            // striche - 1 also cuts the '?' or '&' before "callback=" and every
                            // parameter after it; parameters before it stay in the command.
                            command = command.Substring(0, striche - 1);
                            // cut off other GET params
                            striche = callback.IndexOf('&');
                            if (striche >= 0) {
                                callback = callback.Substring(0, striche);
                            }
                            // An invalid name throws a 400 HttpException, which
                            // VerifyAndHandleRequest writes as the response; an empty name passes
                            // and only turns wrapping off.
                            if (!IsValidCallbackName(callback)) {
                                throw new System.Web.HttpException(400, "invalid callback");
                            }
                        }
                        try {
                            // A CommunicationException gets exactly one retry. A second failure,
                            // or any other exception including TimeoutException, is logged and
                            // rethrown.
                            try {
                                result = DoWebGet(serviceName, command);
                            } catch (CommunicationException e) {
                                Log<SecureHttpServer>.Error(CultureInfo.InvariantCulture, "retry WebGet exception: " + e.Message);
                                result = DoWebGet(serviceName, command);
                            }
                        } catch (Exception e) {
                            Log<SecureHttpServer>.Error(CultureInfo.InvariantCulture, "WebGet exception: " + e);
                            throw;
                        }
                        Log<SecureHttpServer>.Debug(CultureInfo.InvariantCulture, "WebGet returned: " + result);

                        // A null result is never wrapped, so an unknown service still ends as 400.
                        if (result != null && !String.IsNullOrEmpty(callback)) {
                            // JSONP: wrap with callback function
                            result = callback + "(" + result + ");";
                        }
                    }
                    return result;
                }
                
                /// <summary>
                /// Allows only ASCII letters, digits, '_', '$' and '.'. For example, "jQuery_12.cb"
                /// passes and "a(b)" fails, while an empty string passes because the loop never
                /// runs.
                /// </summary>
                private static bool IsValidCallbackName(string callback)
                {
                    foreach (char c in callback) {
                        bool allowed = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                            || c == '_' || c == '$' || c == '.';
                        if (!allowed) {
                            return false;
                        }
                    }
                    return true;
                }

                /// <summary>
                /// Names arrive lowercased, so a dictionary key matches only if its comparer
                /// equates it with the lowercased name; an unknown name or a null dictionary yields
                /// null.
                /// </summary>
                private static string DoWebGet(string serviceName, string command) 
                {
                    string result = null;
                    if (serviceName == "secure") {
                        result = _secureRestService.WebGet(command);
                    }
                    else if (_services?.ContainsKey(serviceName) ?? false) {
                        return _services[serviceName].WebGet(command);
                    }
                    return result;
                }
    } // class SecureHttpServer
}
