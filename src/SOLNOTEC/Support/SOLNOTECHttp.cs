/*
 * Wraps one HttpClient with its own cookie jar to make blocking GET and POST requests against a
 * base URL set by Link, returning the body text. Link must come first, because both requests and
 * cookie calls resolve against baseUri. Each request replaces the public Response with the reply,
 * or leaves it null when none arrives. Errors go to onException, so callers get an empty string
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        //--------------------------------
        //USAGE:
        //	SOLNOTECHttp http = new SOLNOTECHttp(true, true);
        //	http.Link("http://host/app", 15, "application/x-www-form-urlencoded");
        //	string body = http.getString("/api/x", 1);		//path replaces the base's path
        //	int status = (http.Response == null) ? 0 : (int)http.Response.StatusCode;

        readonly CookieContainer cookieJar = new CookieContainer();
        readonly HttpClient client;
        /// <summary>
        /// When false, every request asks the server to close the connection after replying.
        /// </summary>
        readonly bool keepAlive;

        Uri baseUri = null;
        string defaultContentType = string.Empty;

        //--------------------------------

        public Action<string> onConsole = null;                    //debug console handler
        public Action<string, Exception> onException = null;       //exception handler

        public HttpResponseMessage Response = null;                //last reply, null when there was no reply

        //--------------------------------

        public SOLNOTECHttp(bool cookies, bool keepAlive)
        {
            this.keepAlive = keepAlive;

            // The handler uses the shared cookieJar, so the cookies added, read or expired here
            // are the ones the client sends and stores.
            client = new HttpClient(new HttpClientHandler { UseCookies = cookies, CookieContainer = cookieJar });
        }

        public void Link(string baseUrl, int timeoutSeconds, string contentType)
        {
            onConsole?.Invoke(string.Format("http/link {0} t:{1}", baseUrl, timeoutSeconds));

            try
            {
                baseUri = new Uri(baseUrl);
                defaultContentType = contentType ?? string.Empty;
                // HttpClient accepts a new Timeout only before its first request; a later Link
                // throws here and is reported, keeping the new base and content type set above.
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            }
            catch (Exception e)
            {
                onException?.Invoke("http/link", e);
            }
        }

        //--------------------------------

        public string getString(string path, int attempts)
        {
            onConsole?.Invoke("http/get " + path);

            string body = string.Empty;

            // There is at least one attempt, so attempts of 0 still sends once. With 3, a reply of
            // any status ends the loop at once; only sends that got no reply are retried.
            for (int attempt = 0; attempt < Math.Max(1, attempts); attempt++)
            {
                body = send(HttpMethod.Get, path, null, null, null);

                if (Response != null) { break; }
            }

            return body;
        }

        public string postString(string path, string body, IDictionary<string, string> headers, string contentType)
        {
            onConsole?.Invoke("http/post " + path);

            // The body is never null here, so a POST always carries content, while a GET passes
            // null and sends none.
            return send(HttpMethod.Post, path, body ?? string.Empty, headers, string.IsNullOrEmpty(contentType) ? defaultContentType : contentType);
        }

        protected string send(HttpMethod method, string path, string body, IDictionary<string, string> headers, string contentType)
        {
            // Reset first, so a failed send leaves null and callers can tell no reply from an
            // error status.
            Response = null;

            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(method, new Uri(baseUri, path)))
                {
                    if (!keepAlive) { request.Headers.ConnectionClose = true; }

                    if (headers != null)
                    {
                        // The result of each add is not checked, so a header the request headers
                        // refuse is dropped without notice.
                        foreach (KeyValuePair<string, string> header in headers) { request.Headers.TryAddWithoutValidation(header.Key, header.Value); }
                    }

                    if (body != null)
                    {
                        request.Content = new StringContent(body);
                        // Without a content type, StringContent keeps its own default text/plain
                        // header.
                        if (!string.IsNullOrEmpty(contentType)) { request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType); }
                    }

                    HttpResponseMessage reply = client.SendAsync(request).GetAwaiter().GetResult();
                    string text = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // Set only after the body has been read, so a failure while reading also
                    // leaves Response null.
                    Response = reply;

                    onConsole?.Invoke(string.Format("http/reply {0} {1}", (int)reply.StatusCode, request.RequestUri));

                    return text ?? string.Empty;
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("http/" + method + " " + path, e);
            }

            return string.Empty;
        }

        //--------------------------------

        public void AddCookies(IEnumerable<KeyValuePair<string, string>> cookies)
        {
            onConsole?.Invoke("http/addcookies");

            try
            {
                foreach (KeyValuePair<string, string> cookie in cookies)
                {
                    // Each cookie is scoped to the base host with path '/', so every request to
                    // that host sends it.
                    cookieJar.Add(baseUri, new Cookie(cookie.Key, cookie.Value, "/"));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("http/addcookies", e);
            }
        }

        public void ClearCookies()
        {
            onConsole?.Invoke("http/clearcookies");

            try
            {
                // Marking a cookie expired removes it from what the jar returns and sends.
                foreach (Cookie cookie in cookieJar.GetAllCookies()) { cookie.Expired = true; }
            }
            catch (Exception e)
            {
                onException?.Invoke("http/clearcookies", e);
            }
        }

        public KeyValuePair<string, string> GetCookie(string name)
        {
            onConsole?.Invoke("http/getcookie " + name);

            try
            {
                // Only cookies the jar would send to baseUri are looked up; a missing one gives
                // the name with an empty value.
                Cookie cookie = cookieJar.GetCookies(baseUri)[name];
                if (cookie != null) { return new KeyValuePair<string, string>(name, cookie.Value); }
            }
            catch (Exception e)
            {
                onException?.Invoke("http/getcookie", e);
            }

            return new KeyValuePair<string, string>(name, string.Empty);
        }

        //--------------------------------

        public void Dispose()
        {
            onConsole?.Invoke("http/dispose");

            try
            {
                // Disposing the client also disposes the handler it was created with.
                client.Dispose();
            }
            catch (Exception e)
            {
                onException?.Invoke("http/dispose", e);
            }
        }
    }
}
