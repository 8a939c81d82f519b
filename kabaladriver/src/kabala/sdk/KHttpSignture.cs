/*
 * Wraps KHttpClient GET, POST and DELETE calls and can attach signature headers that
 * KabalaSignture builds from the method, URL and payload. The GET and POST variants map the status
 * code the same way. A 200 returns the body and logs slow calls, a 401 is logged and its body
 * returned, and any other code is logged and then thrown as an exception. The retrying DoGet
 * overload calls the plain DoGet and uses that thrown exception to decide whether to try again.
 * Logs go to the "netlogs" logger, with the URL and JSON payload unescaped for reading.
 */
using System;
using System.Collections.Generic;
using com.zalsalio.kabala.commons;
using System.Threading;

namespace kabala.sdk
{
    public class KHttpSignture
    {
        /// <summary>
        /// Looks up the logger on every call instead of caching it in a field.
        /// </summary>
        private static commons.KLogger GetLogger()
        {
            return commons.KLogger.getLogger("netlogs");
        }

        /// <summary>
        /// Calls the three-argument DoGet up to retry times and sleeps one second after each
        /// failure, including the last one. Any 200 or 401 response returns at once, so a 401 is
        /// never retried. Example: with retry 3 and every call throwing, it makes three calls and
        /// sleeps about three seconds in total, then rethrows the third exception.
        /// </summary>
        public static string DoGet(string url, Dictionary<string, object> payload, bool signture, int retry)
        {
            Exception exception = null;
            for (int i = 0; i < retry; i++)
            {
                exception = null;
                try
                {
                    return DoGet(url, payload, signture);
                }
                catch (Exception ex)
                {
                    exception = ex;
                    try
                    {
                        Thread.Sleep(1000);
                    }
                    catch (Exception sleepEx)
                    {
                    }
                    continue;
                }
            }
            // Reached only when every attempt failed, or when retry is zero or negative; in that
            // second case no request is made and an empty string is returned.
            if (exception != null)
            {
                throw exception;
            }
            return "";
        }

        public static string DoGet(string url, Dictionary<string, object> payload, bool signture)
        {
            // A null or empty URL returns an empty string with no request, no signing and no
            // logging.
            if (url == null || url.Length == 0) return "";

            Dictionary<string, string> headers = null;
            // When signing is off, null is passed as the header set.
            if (signture)
            {
                headers = KabalaSignture.buildSigntureHeader("GET", url, payload);
            }
            // The timer starts after the signature is built, so only the HTTP call and the body
            // read count toward the 2000 threshold below, measured in the units GetUnixTime
            // returns.
            long startTime = KTimeTools.GetUnixTime();
            KHttpResponse response = KHttpClient.doGet(url, payload, headers);
            int code = response.getStatusCode();
            if (code == 200)
            {
                string text = response.getResponseString();

                long total = KTimeTools.GetUnixTime() - startTime;
                if (total > 2000L)
                {
                    GetLogger().kinfo("GET REQUEST TIME " + Uri.UnescapeDataString(url),
                        Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), total);
                }
                return text;
            }
            else if (code == 401)
            {
                // A 401 is treated as a normal return: the body is logged and handed back for the
                // caller to inspect, and no exception is raised.
                string text = response.getResponseString();
                GetLogger().kinfo("GET 401 " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), text);
                return text;
            }
            else
            {
                string text = response.getResponseString();
                GetLogger().kinfo("GET " + code.ToString() + " " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), text);
                // This exception carries neither the status nor the body; those reach only the
                // netlogs entry above.
                throw new Exception("Http error");
            }
        }


        /// 更改底层请求 添加超时时间
        internal static string DoGet(string url, Dictionary<string, object> payload, bool signture, int connectionTimeout, int readTimeout)
        {
            // Same flow as the three-argument DoGet, but it passes connection and read timeouts to
            // KHttpClient and puts the response body into the thrown exception's message.
            if (url == null || url.Length == 0) return "";

            Dictionary<string, string> headers = null;

            if (signture)
            {
                headers = KabalaSignture.buildSigntureHeader("GET", url, payload);
            }
            long startTime = KTimeTools.GetUnixTime();
            KHttpResponse response = KHttpClient.doGet(url, payload, headers, connectionTimeout, readTimeout);
            int code = response.getStatusCode();
            if (code == 200)
            {
                string text = response.getResponseString();
                long total = KTimeTools.GetUnixTime() - startTime;
                if (total > 2000L)
                {
                    GetLogger().kinfo("GET LONG TIME " + Uri.UnescapeDataString(url),
                        Uri.UnescapeDataString(KJsonTools.Map2Json(payload))
                        , total);
                }
                return text;
            } 
            else if (code == 401)
            {
                string text = response.getResponseString();
                GetLogger().kinfo("GET 401 " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), text);
                return text;
            }
            else
            {
                string text = response.getResponseString();
                GetLogger().kinfo("HTTP " + code.ToString() + " " + Uri.UnescapeDataString(url), Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), text);
                throw new Exception("HTTP ERROR : " + text);
            }
        }

        /// <summary>
        /// Unlike the other overloads, errors raised while reading the status or body are also
        /// reported through KLogs before being rethrown; this includes the HTTP ERROR exception
        /// below.
        /// </summary>
        public static string DoPost(string url, Dictionary<string, object> payload, bool signture)
        {
            if (url == null || url.Length == 0) return "";

            Dictionary<string, string> headers = null;
            if(signture)
            {
                headers = KabalaSignture.buildSigntureHeader("POST", url, payload);
            }
            long startTime = KTimeTools.GetUnixTime();
            // doPost sits outside the try, so a failure while sending the request propagates
            // without the KLogs entry.
            KHttpResponse response = KHttpClient.doPost(url, payload, headers);
            try
            {
                int code = response.getStatusCode();
                if (code == 200)
                {
                    string text = response.getResponseString();
                    long total = KTimeTools.GetUnixTime() - startTime;
                    if (total > 2000L)
                    {
                        GetLogger().kinfo("POST LONG TIME " + Uri.UnescapeDataString(url),
                            Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), total);
                    }

                    return text;
                }
                else if (code == 401)
                {
                    string text = response.getResponseString();
                    GetLogger().kinfo("POST 401 " + Uri.UnescapeDataString(url),
                        Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), text);
                    return text;
                } 
                else
                {
                    string text = response.getResponseString();                  
                    GetLogger().kinfo("POST " + code.ToString() + " " + Uri.UnescapeDataString(url),
                        Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), text);
                    throw new Exception("HTTP ERROR : " + text);
                }
            } catch (Exception e)
            {
                KLogs.error(e, url, KJsonTools.Map2Json(payload));
                throw e;
            }
        }


        /// <summary>
        /// POST that takes timeouts, with the same status handling as DoPost but no KLogs catch
        /// block; its 401 log line builds the prefix from the code, which reads "POST 401".
        /// </summary>
        internal static string DoPost(string url, Dictionary<string, object> payload, bool signture, int connectionTimeout, int readTimeout)
        {
            if (url == null || url.Length == 0) return "";
           
            Dictionary<string, string> headers = null;
            if (signture)
            {
                headers = KabalaSignture.buildSigntureHeader("POST", url, payload);
            }
            long startTime = KTimeTools.GetUnixTime();
            KHttpResponse response = KHttpClient.doPost(url, payload, headers, connectionTimeout, readTimeout);
            int code = response.getStatusCode();
            if (code == 200)
            {
                string text = response.getResponseString();
                long total = KTimeTools.GetUnixTime() - startTime;
                if (total > 2000L)
                {
                    GetLogger().kinfo("POST LONG TIME " + Uri.UnescapeDataString(url),
                        Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), total);

                }

                return text;
            }
            else if (code == 401)
            {
                string text = response.getResponseString();
                GetLogger().kinfo("POST " + code.ToString() + " " + Uri.UnescapeDataString(url),
                    Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), text);
                return text;
            }
            else
            {
                string text = response.getResponseString();
                GetLogger().kinfo("POST " + code.ToString() + " " + Uri.UnescapeDataString(url),
                    Uri.UnescapeDataString(KJsonTools.Map2Json(payload)), text);
                throw new Exception("HTTP ERROR : " + text);
            }
        }

        /// <summary>
        /// Returns the response body for any status code; there is no status check, timing or
        /// logging here.
        /// </summary>
        public static string DoDelete(string url, Dictionary<string, object> payload, bool signture)
        {
            if (url == null || url.Length == 0) return "";

            Dictionary<string, string> headers = null;
            if (signture)
            {
                headers = KabalaSignture.buildSigntureHeader("DELETE", url, payload);
            }

            KHttpResponse response = KHttpClient.doDelete(url, payload, headers);
            return response.getResponseString();
        }
    }
}
