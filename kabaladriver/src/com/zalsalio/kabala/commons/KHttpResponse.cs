/*
 * Wraps one HttpWebResponse together with the request that produced it. The status and header
 * getters read the response directly, and getResponseStream hands out a ClosableStream that the
 * caller must close. getResponseString reads the whole body as UTF-8 and turns selected error
 * statuses into exceptions carrying a localized message. Every member dereferences the stored
 * response, which handleResponse can set to null.
 */
using commons;

namespace com.zalsalio.kabala.commons
{
    using com.zalsalio.kabala.commons;
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    public class KHttpResponse
    {
        private HttpWebResponse m_response = null;

        private HttpWebRequest m_request = null;

        public KHttpResponse(HttpWebResponse response, HttpWebRequest request)
        {
            this.m_response = response;
            this.m_request = request;
        }

        public int getStatusCode()
        {
            // Numeric value of the HttpStatusCode enum, so NotFound gives 404.
            return Convert.ToInt32(this.m_response.StatusCode);
        }

        public string getHeader(string header)
        {
            return this.m_response.Headers[header];
        }

        public string[] getHeaderKeys()
        {
            return this.m_response.Headers.AllKeys;
        }

        /// <summary>
        /// 使用! 不愿用的话。手动close
        /// 注：【持久连接】
        /// </summary>
        /// <returns></returns>
        public Stream getResponseStream()
        {
            return new ClosableStream(this.m_response.GetResponseStream(), m_request);
        }

        public string getResponseString()
        {
            string retString = "";
            StreamReader streamReader = null;
            Stream responseStream = null;
            Exception exception = null;
            try
            {
                int statusCode = this.getStatusCode();
                string msg = "";
                // Only the codes given a message here lead to an exception; 402, 406, 407,
                // redirects and any other status return the body as ordinary text.
                switch (statusCode)
                {
                    case 400: msg = KLanguage.getValue("e.400"); break;
                    case 401: msg = KLanguage.getValue("e.401"); break;
                    case 403: msg = KLanguage.getValue("e.403"); break;
                    case 404: msg = KLanguage.getValue("e.404"); break;
                    case 405: msg = KLanguage.getValue("e.405"); break;
                    case 408: msg = KLanguage.getValue("e.408"); break;
                    case 500: msg = KLanguage.getValue("e.500"); break;
                    case 501: msg = KLanguage.getValue("e.501"); break;
                    case 502: msg = KLanguage.getValue("e.502"); break;
                    case 503: msg = KLanguage.getValue("e.503"); break;
                    case 504: msg = KLanguage.getValue("e.504"); break;
                    case 505: msg = KLanguage.getValue("e.505"); break;
                    case 402: break;
                    case 406: break;
                    case 407: break;
                    default: break;
                }

                responseStream = this.getResponseStream();
                streamReader = new System.IO.StreamReader(responseStream, Encoding.UTF8);
                // The body is read even for error statuses so it can be added to the exception,
                // and leading and trailing whitespace is trimmed.
                retString = streamReader.ReadToEnd().Trim();
                streamReader.Close();
                if (msg != null && msg.Length > 0)
                {
                    // Example: a 404 whose body is "no file" throws "[" plus the e.404 text plus
                    // "]no file". A null or empty localized text means no exception.
                    throw new Exception("[" + msg + "]" + retString);
                }
                return retString;
            }
            catch (Exception e)
            {
                // The exception is held until the stream and the reader are closed, then rethrown
                // below.
                exception = e;
            }
            finally
            {
                try
                {
                    if (responseStream != null)
                    {
                        responseStream.Close();
                    }
                }
                catch (Exception thex1)
                {
                    if (thex1 != null)
                    {

                    }
                }
                try
                {
                    if (streamReader != null)
                    {
                        streamReader.Close();
                    }
                }
                catch (Exception thex1)
                {
                    if (thex1 != null)
                    {

                    }
                }

            }
            if (exception != null)
            {
                throw exception;
            }
            return retString;
        }
    }
}
