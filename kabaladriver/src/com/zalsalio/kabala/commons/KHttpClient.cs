/*
 * Builds and sends HttpWebRequest calls and hands each reply back as a KHttpResponse. Every
 * request starts in getHttpWebRequest, which sets process-wide ServicePointManager options,
 * certificate checking and an optional proxy; getHttpRequest then adds method, timeouts, content
 * type, headers and user agent. The doGet, doPost, doDelete and doDownload overloads fill in
 * defaults, encode parameters, write any body and end in handleResponse. doUploadMutilform and
 * doPutStream copy a caller's Stream into the request body themselves. persistheaders is static
 * state keyed by "host:port"; getPersistHeaders only looks it up, and no request builder here
 * merges it in.
 */
namespace com.zalsalio.kabala.commons
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Security;
    using System.Text;

    public class KHttpClient
    {
        /// <summary>
        /// Read once when the class initializes, so later changes to KParam don't reach the doGet
        /// and doPost defaults; doPostMutilform and doPutStream read KParam on every call.
        /// </summary>
        private static int defaultConnectionTimeout = KParam.Http_ConnectionTimeout;
        private static int defaultReadTimeout = KParam.Http_ReadTimeout;
        /// <summary>
        /// Per-server headers keyed "host:port"; the outer and inner dictionaries are both shared
        /// across the process.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> persistheaders = new Dictionary<string, Dictionary<string, string>>();

        static bool CheckValidationResult(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Accepts a server certificate only when no SSL policy error was reported. It is
            // installed globally, so it governs every HTTPS request in the process.
            return errors == SslPolicyErrors.None;
        }

        private static HttpWebRequest getHttpWebRequest(String url)
        {
            HttpWebRequest hwr = null;
            if (url.StartsWith("https", StringComparison.OrdinalIgnoreCase))
            {
                ///https请求
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CheckValidationResult); ;
                hwr = WebRequest.Create(url) as HttpWebRequest;
                hwr.ProtocolVersion = HttpVersion.Version11;

                // SecurityProtocol is process-wide and applies to connections opened afterwards;
                // Create opens none, so this request is covered although the setting comes after
                // it.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
            }
            else
            {
                hwr = WebRequest.Create(url) as HttpWebRequest;
            }
            if (KParam.UseProxy)
            {
                if (KParam.ProxyUrl.Length > 0)
                {
                    //设置代理服务器类
                    WebProxy webProxy = new WebProxy();

                    //定义请求地址
                    Uri uri = new Uri(KParam.ProxyUrl);
                    //设置代理IP 和端口
                    webProxy.Address = uri;
                    //创建验证实例
                    NetworkCredential myCredent = new NetworkCredential(KParam.ProxyUsername, KParam.ProxyPassword);
                    //验证代理服务器权限
                    webProxy.Credentials = myCredent;
                    // This offers the current Windows user's credentials to the destination server
                    // if it asks, apart from the proxy credentials set above.
                    hwr.UseDefaultCredentials = true;
                    //把代理服务类实例指定给 myRequest 的proxy
                    hwr.Proxy = webProxy;
                }
            }

            // 10000 effectively lifts the per-host connection cap. These settings are process-wide
            // and are written again on every request.
            System.Net.ServicePointManager.DefaultConnectionLimit = 10000;
			// With Expect100Continue off, globally and on this request's service point, the body
			// follows the headers at once instead of waiting for a 100 Continue reply.
			System.Net.ServicePointManager.Expect100Continue = false;
            hwr.ServicePoint.Expect100Continue = false;
            hwr.ServicePoint.ConnectionLimit = 10000;
            return hwr;
        }

        /// <summary>
        /// 表单文件上传
        /// </summary>
        /// <param name="url"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static KHttpResponse doPostMutilform(string url, System.IO.Stream stream)
        {
            return doUploadMutilform(url, "post", null, null, stream,
                KParam.Http_ConnectionTimeout,
                KParam.Http_ReadTimeout);
        }

        /// <summary>
        /// 表单文件上传
        /// </summary>
        /// <param name="url"></param>
        /// <param name="stream"></param>
        /// <param name="httpmutliform">request额外的参数表单(var和value对应)</param>
        /// <returns></returns>
        public static KHttpResponse doUploadMutilform(string url, string method, Dictionary<string, string> headers, Dictionary<string, string> httpmutliform, System.IO.Stream stream,
            int connTimeout, int readTimeout)
        {
            System.IO.Stream myRequestStream = null;
            HttpWebRequest httpWebRequest = getHttpWebRequest(url);
            // The random suffix makes it unlikely that the boundary text occurs inside the file
            // bytes.
            string boundary = "----kabaladriver" + KStringTools.randomId();
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
            byte[] endBoundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

            httpWebRequest.Timeout = connTimeout;
            httpWebRequest.ReadWriteTimeout = readTimeout;
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            // Chunked sending without write buffering streams the file in pieces, so its length
            // need not be known and it isn't held in memory.
            httpWebRequest.SendChunked = true;
            httpWebRequest.Method = method;
            httpWebRequest.ServicePoint.Expect100Continue = false;
            httpWebRequest.AllowWriteStreamBuffering = false;

            //请求头部信息 
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    // Restricted headers such as Content-Type, User-Agent or Range can't be added
                    // this way, because WebHeaderCollection throws ArgumentException for them on
                    // an HttpWebRequest.
                    httpWebRequest.Headers.Add(header.Key, header.Value);
                }
            }

            // Timeout covers this call and GetResponse, and ReadWriteTimeout covers each later
            // write and read.
            myRequestStream = httpWebRequest.GetRequestStream();

            // Opening delimiter. Each form field below ends with the next delimiter line, so every
            // part, the file included, is preceded by exactly one.
            myRequestStream.Write(boundarybytes, 0, boundarybytes.Length);

            if (httpmutliform != null && httpmutliform.Count > 0)
            {
                // Example: key "a" with value "1" writes the disposition line for name "a", a
                // blank line, "1", then "--", the boundary and CRLF. Keys and values are inserted
                // without escaping.
                string stringKeyHeader = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}\r\n--" + boundary + "\r\n";

                byte[][] formitembytes = httpmutliform.Keys.Cast<string>().Select(key => string.Format(stringKeyHeader, key, httpmutliform[key]))
                    .Select(formitem => Encoding.UTF8.GetBytes(formitem)).ToArray();

                foreach (byte[] formitembyte in formitembytes)
                {
                    myRequestStream.Write(formitembyte, 0, formitembyte.Length);
                }
            }

            // The file part is always named "file" with file name "file", and it carries no
            // Content-Type line.
            string fileHeader = string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n\r\n", "file", "file");

            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(fileHeader);

            myRequestStream.Write(headerbytes, 0, headerbytes.Length);


            byte[] buffer = new byte[1024];
            int bytesRead = 0; ;
            // Reads the caller's stream from its current position until Read returns 0, in
            // 1024-byte pieces; the stream is neither rewound nor closed here.
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                myRequestStream.Write(buffer, 0, bytesRead);
            }
            // The leading CRLF ends the file bytes, and the trailing "--" after the boundary marks
            // the last part.
            myRequestStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
            // Closing the request stream sends the terminating chunk before the response is read.
            myRequestStream.Close();

            // handleResponse waits for the reply.
            return handleResponse(httpWebRequest);
        }


        /// <summary>
        /// 二进制文件上传
        /// </summary>
        /// <param name="url"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static KHttpResponse doPutStream(string url, Dictionary<string, string> headers, System.IO.Stream stream)
        {
            return doPutStream(url, headers, stream, KParam.Http_ConnectionTimeout, KParam.Http_ReadTimeout);
        }

        /// <summary>
        /// 二进制文件上传
        /// </summary>
        /// <param name="url"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static KHttpResponse doPutStream(string url, Dictionary<string, string> headers, System.IO.Stream stream, int connTimeout, int readTimeout)
        {
            System.IO.Stream myRequestStream = null;
            HttpWebRequest httpWebRequest = getHttpWebRequest(url);
            // No Content-Type is sent, and the headers map can't add one.
            httpWebRequest.Method = "PUT";
            httpWebRequest.Timeout = connTimeout;
            httpWebRequest.ReadWriteTimeout = readTimeout;
            //请求头部信息 
            if (headers != null)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    httpWebRequest.Headers.Add(header.Key, header.Value);
                }
            }
            // With neither ContentLength nor chunking set, HttpWebRequest buffers the whole body
            // in memory to learn its length before sending it.
            myRequestStream = httpWebRequest.GetRequestStream();
            byte[] buffer = new byte[1024];
            int bytesRead = 0; ;
            while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
            {
                myRequestStream.Write(buffer, 0, bytesRead);
            }
            myRequestStream.Close();
            return handleResponse(httpWebRequest);
        }

        /// <summary>
        /// 使用HTTP GET下载文件
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <returns></returns>
        public static KHttpResponse doDownload(string url)
        {
            return doDownload(url, 0);
        }

        public static KHttpResponse doDownload(string url, long offset)
        {
            // This form uses fixed 60000 ms timeouts, not the KParam defaults, and sends no
            // Content-Type; the one-argument overload goes through here with offset 0.
            HttpWebRequest httpRequest = getHttpRequest(url, "GET", "", null, 60000, 60000);

            if (offset > 0)
            {
                // A positive offset asks for the rest of the resource, for example 1000 sends
                // "Range: bytes=1000-"; 0 or less downloads from the start.
                httpRequest.AddRange(offset);
            }
            return handleResponse(httpRequest);
        }

        public static KHttpResponse doDownload(string url, long offset, int connTimeout, int readTimeout)
        {
            HttpWebRequest httpRequest = getHttpRequest(url, "GET", "", null, connTimeout, readTimeout);

            if (offset > 0)
            {
                httpRequest.AddRange(offset);
            }
            return handleResponse(httpRequest);
        }

        /// <summary>
        /// 使用HTTP GET获取远程链接内容
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <returns></returns>
        public static KHttpResponse doGet(string url)
        {
            return doGet(url, null);
        }

        /// <summary>
        /// 使用HTTP GET获取远程链接内容
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <param name="reqParams">参数</param>
        /// <returns></returns>
        public static KHttpResponse doGet(string url, Dictionary<string, object> reqParams)
        {
            return doGet(url, reqParams, null);
        }
        /// <summary>
        /// 使用HTTP GET获取远程链接内容
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <param name="reqParams">参数</param>
        /// <param name="reqHeaders">请求头</param>
        /// <returns></returns>
        public static KHttpResponse doGet(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders)
        {
            return doGet(url, reqParams, reqHeaders, defaultConnectionTimeout, defaultReadTimeout);
        }

        /// <summary>
        /// 使用HTTP POST获取远程链接结果
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <param name="reqParams">参数</param>
        /// <returns></returns>
        public static KHttpResponse doPost(string url, Dictionary<string, object> reqParams)
        {
            return doPost(url, reqParams, null);
        }

        /// <summary>
        /// 使用HTTP POST获取远程链接结果
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <param name="reqParams">参数</param>
        /// <param name="reqHeaders">请求头</param>
        /// <returns></returns>
        public static KHttpResponse doPost(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders)
        {
            return doPost(url, reqParams, reqHeaders, defaultConnectionTimeout, defaultReadTimeout);
        }

        public static Dictionary<string, string> getPersistHeaders(string url)
        {
            Uri uri = new Uri(url);
            string filter = uri.Host + ":" + uri.Port;
            if (!persistheaders.ContainsKey(filter))
            {
                return null;
            }
            // The stored dictionary itself is returned, so a caller's changes alter the shared
            // entry.
            return persistheaders[filter];
        }

        public static void addPersistHeader(string servername, string port, string headername, string headervalue)
        {
            // A null or empty header name is ignored.
            if (headername == null || headername.Length == 0)
            {
                return;
            }

            string filter = servername + ":" + port;
            Dictionary<string, string> headers = new Dictionary<string, string>();
            if (persistheaders.ContainsKey(filter))
            {
                // Reuses the existing inner dictionary, so the other headers for this server are
                // kept.
                headers = persistheaders[filter];
            }
            // Remove then Add replaces an existing value instead of throwing on a duplicate key,
            // and the outer entry is re-inserted the same way.
            headers.Remove(headername);
            headers.Add(headername, headervalue);
            persistheaders.Remove(filter);
            persistheaders.Add(filter, headers);
        }

        /// <summary>
        /// 使用HTTP GET获取远程链接内容
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <param name="reqParams">参数</param>
        /// <param name="reqHeaders">请求头</param>
        /// <param name="connectTimeout">连接超时时间</param>
        /// <param name="readTimeout">接受数据超时时间</param>
        /// <returns></returns>
        public static KHttpResponse doGet(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders, int connectTimeout, int readTimeout)
        {
            // A GET carries no body: parameters, when there are any, go into the URL's query,
            // and an empty map sends none.
            if (reqParams != null && reqParams.Count > 0)
            {
                Dictionary<string, object>.KeyCollection keys = reqParams.Keys;
                StringBuilder queryData = new StringBuilder();
                foreach (string key in keys)
                {
                    if (queryData.Length > 0)
                    {
                        queryData.Append("&");
                    }
                    // Values are written through ToString(), so a null value gives "key=". They
                    // are encoded as doPost encodes them.
                    queryData.Append(key).Append("=").Append(KStringTools.escapHttpdata(Uri.UnescapeDataString(Convert.ToString(reqParams[key]))));
                }
                // A URL that already has "?" gets "&" before the new pairs, otherwise "?".
                url = url + (url.IndexOf('?') < 0 ? "?" : "&") + queryData;
            }
            HttpWebRequest httpRequest = getHttpRequest(url, "get", "text/html;charset=utf-8", reqHeaders, connectTimeout, readTimeout);
            return handleResponse(httpRequest);
        }

        /// <summary>
        /// 使用HTTP POST获取远程链接结果
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <param name="reqParams">参数</param>
        /// <param name="reqHeaders">请求头</param>
        /// <param name="connectTimeout">连接超时时间</param>
        /// <param name="readTimeout">接受数据超时时间</param>
        /// <returns></returns>
        public static KHttpResponse doPost(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders, int connectTimeout, int readTimeout)
        {
            // The form content type is fixed here, and reqHeaders can't override it.
            HttpWebRequest httpRequest = getHttpRequest(url, "post", "application/x-www-form-urlencoded;charset=utf-8", reqHeaders, connectTimeout, readTimeout);
            if (reqParams != null && reqParams.Count > 0)
            {
                Dictionary<string, object>.KeyCollection keys = reqParams.Keys;
                StringBuilder postData = new StringBuilder();
                foreach (string key in keys)
                {
                    if (postData.Length > 0)
                    {
                        postData.Append("&");
                    }
                    // Each value is sent percent-encoded. A caller may pass it escaped already,
                    // as the signature reads it unescaped, so it is unescaped and escaped once.
                    postData.Append(key).Append("=").Append(KStringTools.escapHttpdata(Uri.UnescapeDataString(Convert.ToString(reqParams[key]))));
                }
                byte[] requestBody = Encoding.UTF8.GetBytes(postData.ToString());
                // With no parameters, no body stream is opened and the request goes out without a
                // body.
                sendRequestBody(httpRequest, requestBody);
            }
            return handleResponse(httpRequest);
        }
        /// <summary>
        /// 使用HTTP DELETE远程链接结果
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <param name="reqParams">参数</param>
        /// <param name="reqHeaders">请求头</param>
        /// <returns></returns>
        public static KHttpResponse doDelete(string url, Dictionary<string, object> reqParams, Dictionary<string, string> reqHeaders)
        {
            HttpWebRequest httpRequest = getHttpRequest(url, "delete", "", reqHeaders, defaultConnectionTimeout, defaultReadTimeout);
            if (reqParams != null && reqParams.Count > 0)
            {
                // Unlike doPost, parameters are sent as a JSON object from Map2Json, and with no
                // Content-Type, because getHttpRequest skips the empty string.
                byte[] requestBody = Encoding.UTF8.GetBytes(KJsonTools.Map2Json(reqParams));
                sendRequestBody(httpRequest, requestBody);
            }
            return handleResponse(httpRequest);
        }


        /// <summary>
        /// 构建一个连接的请求对象
        /// </summary>
        /// <param name="url">请求链接</param>
        /// <param name="method">请求的方法</param>
        /// <param name="contentType">协议的类型</param>
        /// <param name="reqHeaders">请求头</param>
        /// <param name="connectTimeout">连接超时时间</param>
        /// <param name="readTimeout">接受数据超时时间</param>
        /// <returns></returns>
        public static HttpWebRequest getHttpRequest(string url, string method, string contentType, Dictionary<string, string> reqHeaders, int connectTimeout, int readTimeout)
        {
            HttpWebRequest Requestcon = getHttpWebRequest(url);
            //input parameter assignment
            Requestcon.Method = method;
            Requestcon.Timeout = connectTimeout;
            Requestcon.ReadWriteTimeout = readTimeout;
            // KeepAlive false closes the connection after each response, so every call opens a new
            // one; with Nagle off, small writes are sent at once.
            Requestcon.KeepAlive = false;
            Requestcon.ServicePoint.Expect100Continue = false;
            Requestcon.ServicePoint.UseNagleAlgorithm = false;
            if (contentType != null && contentType.Length > 0)
            {
                Requestcon.ContentType = contentType;
            }

            if (reqHeaders != null && reqHeaders.Count > 0)
            {
                foreach (string reqKey in reqHeaders.Keys)
                {
                    // As in doUploadMutilform, restricted names such as User-Agent or Content-Type
                    // throw ArgumentException here.
                    Requestcon.Headers.Add(reqKey, reqHeaders[reqKey]);
                }
            }
            // Set after the caller's headers, so every request built here carries this user agent.
            Requestcon.UserAgent = KParam.USERAGENT_CLIENT;
            return Requestcon;
        }

        /// <summary>
        /// 处理HTTP Web响应
        /// </summary>
        /// <param name="httpWebRequest">HttpWebRequest对象</param>
        /// <returns></returns>
        public static KHttpResponse handleResponse(HttpWebRequest httpWebRequest)
        {
            HttpWebResponse response;
            try
            {
                // GetResponse waits for status and headers, bounded by the request's Timeout.
                response = (HttpWebResponse)httpWebRequest.GetResponse();
            }
            catch (WebException Webex)
            {
                // HTTP error statuses raise WebException but still carry the server's reply, which
                // is returned like a success so callers can read the status. On a timeout or
                // connection failure Response is null, and the KHttpResponse then wraps null;
                // other exception types propagate.
                response = (HttpWebResponse)Webex.Response;
            }
            return new KHttpResponse(response, httpWebRequest);
        }
        /// <summary>
        /// 发送请求方法
        /// </summary>
        /// <param name="httpWebRequest"></param>
        /// <param name="byteBody"></param>
        private static void sendRequestBody(HttpWebRequest httpWebRequest, byte[] byteBody)
        {
            // GetRequestStream is outside the try, so a failure to connect reaches the caller.
            Stream requestStream = httpWebRequest.GetRequestStream();
            try
            {
                requestStream.Write(byteBody, 0, byteBody.Length);
            }
            catch (Exception e)
            {
                if (e != null)
                {

                }
            }
            finally
            {
                if (requestStream != null)
                {
                    // Closing completes the body, and it has to happen before handleResponse calls
                    // GetResponse.
                    requestStream.Close();
                }
            }
        }
    }

}
