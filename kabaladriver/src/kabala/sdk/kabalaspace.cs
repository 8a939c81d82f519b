/**
* kabala 空间操作 API
*/

using System;
using System.Collections.Generic;
using kabala.sdk;
using System.Threading;
using com.zalsalio.kabala.commons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace kabala.sdk
{
    /// <summary>
    /// Every method here is static and follows one pattern: it fills a dictionary of form fields
    /// whose "op" entry names the server operation, builds the URL from a space path with
    /// KabalaSession.parseSpaceApiOfSpath (copy uses KabalaSession.getEndpoint() plus "/kabala"),
    /// sends the fields with KHttpSignture.DoPost(url, fields, true), and turns the reply into a
    /// result with ResponseJSON.toData or ResponseJSON.toDataString. The class keeps no state of
    /// its own, so calls depend only on their arguments and on KabalaSession.
    /// </summary>
    public class KabalaSpace
    {

        /**
	 * 查询一个节点
	 */
        public static kabala.sdk.bean.Spacenode getnode(string path)
        {
            // A null or empty path returns null without any request. The two-argument overload
            // repeats the same check.
            if (path == null || path.Length == 0)
            {
                return null;
            }

            // Asks for a full node: simplifynode is false, so the request sends hasmeta as "True".
            return getnode(path, false);
        }

        /**
       * 查询一个节点
       */
        public static kabala.sdk.bean.Spacenode getnode(String path, bool simplifynode_option)
        {
            if (path == null || path.Length == 0)
            {
                return null;
            }

            // Wraps the single path in a one-element list and reuses the batch call. The first
            // element of the reply is returned, and a null or empty reply gives null.
            List<kabala.sdk.bean.Spacenode> snodes = getnodes(new List<string>() { path }, simplifynode_option);
            if (snodes == null || snodes.Count <= 0)
            {
                return null;
            }

            return snodes[0];

        }

        /**
        * 查询文件类型的节点数组
        */
        public static List<kabala.sdk.bean.Spacenode> getnodes(List<string> paths, bool simplifynode_option)
        {
            // A null or empty list returns null before anything is sent.
            if (paths == null || paths.Count == 0)
            {
                return null;
            }

            // The paths go as one JSON array, e.g. ["/a","/b"]. That text is escaped with
            // KStringTools.escapHttpdata, while most other methods here use Uri.EscapeDataString.
            String pathsJson = JsonConvert.SerializeObject(paths);
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "kgetnodes");
            mapdata.Add("paths", KStringTools.escapHttpdata(pathsJson));
            // bool.ToString() produces "True" or "False". hasmeta is always the opposite of
            // simplifynode, so a simplified request asks for no meta and a full request asks for
            // meta.
            mapdata.Add("simplifynode", simplifynode_option.ToString());
            mapdata.Add("hasmeta", (!simplifynode_option).ToString());


            // Only the first path picks the URL, so the whole batch is posted to the endpoint that
            // path resolves to.
            String url = KabalaSession.parseSpaceApiOfSpath(paths[0]);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty or null reply becomes null. Any other reply is parsed as a list of nodes.
            if (respjson == null || respjson.Length == 0)
            {
                return null;
            }

            return kabala.sdk.ResponseJSON.toData<List<kabala.sdk.bean.Spacenode>>(respjson);

        }
        /**
	 * 列出目录下的子节点
	 */
        public static List<kabala.sdk.bean.Spacenode> listdir(String dirpath, bool hasdir, bool hasfile,bool simplifynode)
        {
            // This overload takes (hasdir, hasfile) but the eight-argument overload takes
            // (hasfile, hasdir); the arguments are swapped here so each flag reaches its matching
            // parameter. The defaults are limit 0, no page cursor, sort by "name", ascending.
            return listdir(dirpath, hasfile, hasdir, 0, "", "name", true, simplifynode);
        }

        /**
        * 列出目录下的子节点
        */
        public static List<kabala.sdk.bean.Spacenode> listdir(string path, bool hasfile, bool hasdir, int limit_optional, string pagepath_optional, string sortfield_optional, bool sortasc_optional, bool simplifynode)
        {
            // A null dirpath is sent as an empty string. pagepath_optional and sortfield_optional
            // get no null guard: ToString on null throws before any request is made.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "klistdir");
            mapdata.Add("dirpath", Uri.EscapeDataString(path == null ? "" : path));
            mapdata.Add("hasfile", hasfile.ToString());
            mapdata.Add("hasdir", hasdir.ToString());
            mapdata.Add("limit", limit_optional.ToString());
            mapdata.Add("pagepath", pagepath_optional.ToString());
            mapdata.Add("sortfield", sortfield_optional.ToString());
            mapdata.Add("sortasc", sortasc_optional.ToString());
            mapdata.Add("simplifynode", simplifynode.ToString());
            // Like getnodes, hasmeta is sent as the inverse of simplifynode.
            mapdata.Add("hasmeta", (!simplifynode).ToString());

            // The URL is resolved from the raw path, not from the escaped value placed in the
            // form.
            String url = KabalaSession.parseSpaceApiOfSpath(path);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply gives null rather than an empty list.
            if (respjson == null || respjson.Length == 0)
            {
                return null;
            }

            return kabala.sdk.ResponseJSON.toData<List<kabala.sdk.bean.Spacenode>>(respjson);
        }

        /**
       * 全文检索的方式查询文档的详细信息
       */
        public static List<kabala.sdk.bean.Spacenode> queryfiles(String dirpath, String queryterm, int depth, int limit, String pagepath, String sortfield, bool sortasc, bool simplifynode)
        {
            // Unlike listdir, every value here is passed through Uri.EscapeDataString, and no
            // hasmeta field is sent.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "kqueryfiles");
            mapdata.Add("dirpath", Uri.EscapeDataString(dirpath == null ? "" : dirpath));
            // A null or empty query term is not sent empty. The fixed term "path like '/%'" is
            // sent in its place.
            if (queryterm != null && queryterm.Length > 0)
            {
                mapdata.Add("queryterm", Uri.EscapeDataString(queryterm));
            }
            else
            {
                mapdata.Add("queryterm", Uri.EscapeDataString("path like '/%'"));
            }

            // depth and limit go as decimal strings. querySubFiles calls this with depth 0 and
            // limit 100.
            mapdata.Add("depth", Uri.EscapeDataString(depth.ToString()));
            mapdata.Add("limit", Uri.EscapeDataString(limit.ToString()));
            // A null pagepath or sortfield becomes an empty string, so callers may pass null for
            // no cursor or no sort field.
            mapdata.Add("pagepath", Uri.EscapeDataString(pagepath == null ? "" : pagepath));
            mapdata.Add("sortfield", Uri.EscapeDataString(sortfield == null ? "" : sortfield));
            mapdata.Add("sortasc", Uri.EscapeDataString(sortasc.ToString()));
            mapdata.Add("simplifynode", Uri.EscapeDataString(simplifynode.ToString()));

            // Routing uses the unescaped dirpath, which may be null here even though the form
            // field was replaced with "".
            String url = KabalaSession.parseSpaceApiOfSpath(dirpath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply gives null. querySubFiles treats null and an empty list alike, as the
            // end of paging.
            if (respjson == null || respjson.Length == 0)
            {
                return null;
            }

            return kabala.sdk.ResponseJSON.toData<List<kabala.sdk.bean.Spacenode>>(respjson);

        }

        /**
		 * 全文检索的方式查询文件夹的详细信息
		 */
        public static List<kabala.sdk.bean.Spacenode> querydirs(String dirpath, String queryterm, int depth, int limit, String pagepath, String sortfield, bool sortasc, bool simplifynode)
        {
            // This builds the same fields as queryfiles and differs only in the operation name
            // "kquerydirs". Any change to one field list likely belongs in both.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "kquerydirs");
            mapdata.Add("dirpath", Uri.EscapeDataString(dirpath == null ? "" : dirpath));
            // The same fallback query term as in queryfiles applies when no term is given.
            if (queryterm != null && queryterm.Length > 0)
            {
                mapdata.Add("queryterm", Uri.EscapeDataString(queryterm));
            }
            else
            {
                mapdata.Add("queryterm", Uri.EscapeDataString("path like '/%'"));
            }

            mapdata.Add("depth", Uri.EscapeDataString(depth.ToString()));
            mapdata.Add("limit", Uri.EscapeDataString(limit.ToString()));
            mapdata.Add("pagepath", Uri.EscapeDataString(pagepath == null ? "" : pagepath));
            mapdata.Add("sortfield", Uri.EscapeDataString(sortfield == null ? "" : sortfield));
            mapdata.Add("sortasc", Uri.EscapeDataString(sortasc.ToString()));
            mapdata.Add("simplifynode", Uri.EscapeDataString(simplifynode.ToString()));

            // The URL comes from dirpath, exactly as in queryfiles.
            String url = KabalaSession.parseSpaceApiOfSpath(dirpath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply gives null, which ends a querySubFiles paging loop.
            if (respjson == null || respjson.Length == 0)
            {
                return null;
            }

            return kabala.sdk.ResponseJSON.toData<List<kabala.sdk.bean.Spacenode>>(respjson);

        }

        /**
		 * 创建文件夹 如果 meta不为空，将覆盖之前的值
		 */
        public static kabala.sdk.bean.Spacenode mkdir(String dirpath, String metajson)
        {
            // A null metajson is sent as an empty string.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "domkdirs");
            mapdata.Add("dirpath", Uri.EscapeDataString(dirpath == null ? "" : dirpath));
            mapdata.Add("meta", Uri.EscapeDataString(metajson == null ? "" : metajson));

            String url = KabalaSession.parseSpaceApiOfSpath(dirpath);
            // No empty-reply check is made here: the reply goes straight to toData, whatever
            // toData does with an empty string.
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.Spacenode>(respjson);

        }

        /**
		 * 重命名文件夹或者文件
		 */
        public static kabala.sdk.bean.Spacenode rename(String path, String rename, String metajson)
        {
            // Both the current path and the new name are sent. A null in either becomes "".
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "dorename");
            mapdata.Add("path", Uri.EscapeDataString(path == null ? "" : path));
            mapdata.Add("rename", Uri.EscapeDataString(rename == null ? "" : rename));

            // meta is sent on every rename, as an empty string when metajson is null.
            mapdata.Add("meta", Uri.EscapeDataString(metajson == null ? "" : metajson));

            String url = KabalaSession.parseSpaceApiOfSpath(path);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply gives null instead of a node.
            if (respjson == null || respjson.Length == 0)
            {
                return null;
            }

            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.Spacenode>(respjson);

        }

        /**
		 * 删除文件夹或删除文件
		 */
        public static bool deletes(List<string> pathArray)
        {
            // An empty or null list counts as success, and no request is made.
            if (pathArray == null || pathArray.Count == 0)
            {
                return true;
            }
            String pathsJson = JsonConvert.SerializeObject(pathArray);

            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "dodeletes");
            // The paths are sent as one JSON array escaped with KStringTools.escapHttpdata, the
            // same encoding getnodes uses.
            mapdata.Add("paths", KStringTools.escapHttpdata(pathsJson));

            // Only the first path chooses the endpoint for the whole batch.
            String url = KabalaSession.parseSpaceApiOfSpath(pathArray[0]);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // The parsed value is discarded. The call runs only for whatever checking toDataString
            // does, and true is returned once it comes back.
            kabala.sdk.ResponseJSON.toDataString(respjson);
            return true;
        }

        /**
		 * 移动文件或者文件夹
		 */
        public static bool moves(List<string> srcpathsList, List<string> destpathsList)
        {
            // No null or empty check is made: srcpathsList must hold at least one entry, because
            // its first element picks the URL. Both lists are serialised whole and sent side by
            // side.
            String srcpathsJson = JsonConvert.SerializeObject(srcpathsList);
            String destpathsJson = JsonConvert.SerializeObject(destpathsList);

            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "domoves");
            mapdata.Add("srcpaths", Uri.EscapeDataString(srcpathsJson == null ? "" : srcpathsJson));
            mapdata.Add("destpaths", Uri.EscapeDataString(destpathsJson == null ? "" : destpathsJson));

            // Routing uses the first source path, not a destination path.
            String url = KabalaSession.parseSpaceApiOfSpath(srcpathsList[0]);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // The result is ignored and the method reports true once toDataString returns.
            kabala.sdk.ResponseJSON.toDataString(respjson);
            return true;
        }

        /**
		 * 移动文件或者文件夹
		 */
        public static bool moves(String srcpath, String destpath)
        {
            // Turns a single source and destination into one-element lists and delegates to the
            // list overload.
            return moves(new List<string>(new string[] { srcpath }), new List<string>(new string[] { destpath }));
        }

        public static bool copy(String srcpath, String destpath)
        {
            // Turns a single source and destination into one-element lists and delegates to the
            // list overload.
            return copy(new List<string>(new string[] { srcpath }), new List<string>(new string[] { destpath }));
        }

        public static bool copy(List<string> pathArray, List<string> destpathArray)
        {
            // The source paths go as a JSON array. The destination list contributes only the value
            // KFileTools.getParentPath gives for its first entry, sent as dirpath; any later
            // destination entries are not sent.
            String pathsJson = JsonConvert.SerializeObject(pathArray);

            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "globalfilecopy");
            mapdata.Add("paths", Uri.EscapeDataString(pathsJson == null ? "" : pathsJson));
            // destpathArray must be non-empty, since its first element is read here.
            mapdata.Add("dirpath", Uri.EscapeDataString(KFileTools.getParentPath(destpathArray[0])));

            // This is the one method that does not route by a space path. It posts to the session
            // endpoint with "/kabala" appended.
            String url = KabalaSession.getEndpoint() + "/kabala";
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // The reply value is discarded; true follows once toDataString returns.
            kabala.sdk.ResponseJSON.toDataString(respjson);
            return true;
        }

        /**
		 * 文件上传后的 管理#1
		 */
        public static List<kabala.sdk.bean.Spacenode> doputfiles(List<Dictionary<string, object>> filenodes)
        {
            // The first node dictionary must have a "path" key: that value only routes the
            // request. The whole list, including that entry, is serialised as JSON and sent as
            // filenodes.
            String filepath = filenodes[0]["path"].ToString();
            String filesjson = JsonConvert.SerializeObject(filenodes);
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "doputfiles");
            mapdata.Add("filenodes", Uri.EscapeDataString(filesjson == null ? "" : filesjson));

            // Every node in the list is posted to the endpoint of the first node's path.
            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            return kabala.sdk.ResponseJSON.toData<List<kabala.sdk.bean.Spacenode>>(respjson);
        }

        /**
		 * 设置一组节点的元数据信息
		 */
        public static kabala.sdk.bean.Spacenode setmetas(List<string> paths, String metajson)
        {
            // The single metajson is sent for all listed paths together. paths must be non-empty
            // because its first entry picks the URL.
            String pathsjson = JsonConvert.SerializeObject(paths);
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "dosetmetas");
            mapdata.Add("paths", Uri.EscapeDataString(pathsjson == null ? "" : pathsjson));
            mapdata.Add("meta", Uri.EscapeDataString(metajson == null ? "" : metajson));
            String url = KabalaSession.parseSpaceApiOfSpath(paths[0]);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // The reply is parsed as one node, not one node per path.
            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.Spacenode>(respjson);

        }

        /**
        向kabala申请一个文件的下载权限
        */
        public static kabala.sdk.bean.Download askdownload(String filepath, String versionDatahash, String downfilename, String downmimetype, String expired, String hopesrvs)
        {
            // Each null string argument becomes "". The expired argument is sent under the field
            // name "expiredsecond" as given, with no numeric check.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "kaskdownload");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            mapdata.Add("expiredsecond", Uri.EscapeDataString(expired == null ? "" : expired));
            mapdata.Add("hopesrvs", Uri.EscapeDataString(hopesrvs == null ? "" : hopesrvs));
            mapdata.Add("datahash", Uri.EscapeDataString(versionDatahash == null ? "" : versionDatahash));
            mapdata.Add("downfilename", Uri.EscapeDataString(downfilename == null ? "" : downfilename));
            mapdata.Add("downmimetype", Uri.EscapeDataString(downmimetype == null ? "" : downmimetype));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // No empty-reply check is made. The reply goes directly to toData as a Download.
            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.Download>(respjson);
        }

        /**
        向kabala申请一个文件的上传权限
        */
        public static kabala.sdk.bean.UploadObject askupload(String filepath, String filemd5, long filesize, long chunksize, int expiredsecond, String hopesrvs, Boolean iscreatefile, Boolean iscreateversion, String baseUrl)
        {
            // Sizes and the expiry go as decimal strings. The two booleans are lower-cased to
            // "true" or "false" here, while submitupload and the query methods send
            // bool.ToString() unchanged ("True" or "False").
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "kaskupload");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            mapdata.Add("filemd5", Uri.EscapeDataString(filemd5 == null ? "" : filemd5));
            mapdata.Add("filesize", Uri.EscapeDataString(filesize.ToString()));
            mapdata.Add("chunksize", Uri.EscapeDataString(chunksize.ToString()));
            mapdata.Add("hopesrvs", Uri.EscapeDataString(hopesrvs == null ? "" : hopesrvs));
            mapdata.Add("expiredsecond", Uri.EscapeDataString(expiredsecond.ToString()));
            mapdata.Add("iscreatefile", Uri.EscapeDataString(iscreatefile.ToString().ToLower()));
            mapdata.Add("iscreateversion", Uri.EscapeDataString(iscreateversion.ToString().ToLower()));
            // baseUrl goes as the "baseurl" field. A null baseUrl becomes "".
            mapdata.Add("baseurl", Uri.EscapeDataString(baseUrl == null ? "" : baseUrl));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.UploadObject>(respjson);
        }

        /// <summary>
        /// filepath is not placed in the form. It only picks the URL, while uptoken and partnumber
        /// identify the upload and the part.
        /// </summary>
        public static kabala.sdk.bean.UploadObject exchangeupload(String filepath, String uptoken, int partnumber, string baseUrl)
        {
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "kexchangeupload");
            mapdata.Add("uptoken", Uri.EscapeDataString(uptoken == null ? "" : uptoken));
            mapdata.Add("partnumber", Uri.EscapeDataString(partnumber.ToString()));
            mapdata.Add("baseurl", Uri.EscapeDataString(baseUrl == null ? "" : baseUrl));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // The reply is parsed as an UploadObject, the same type askupload returns.
            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.UploadObject>(respjson);
        }

        // 查询已经上传文件的 part
        public static List<kabala.sdk.bean.Updata> queryuploaded(String filepath, String uptoken)
        {
            // As in exchangeupload, filepath only routes the call. The server is asked about the
            // upload named by uptoken.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "kqueryuploaded");
            mapdata.Add("uptoken", Uri.EscapeDataString(uptoken == null ? "" : uptoken));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // The reply is parsed as a list of Updata entries.
            return kabala.sdk.ResponseJSON.toData<List<kabala.sdk.bean.Updata>>(respjson);
        }

        /**
		 * 向kabala 提交完成Multipart复合上传这个提交的动作 
		 */
        public static bool submitupload(String filepath, String uptoken,bool createfile_onlykass,bool createversion_onlykass)
        {
            // meta and version are always sent as empty strings.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "ksubmitupload");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            mapdata.Add("uptoken", Uri.EscapeDataString(uptoken == null ? "" : uptoken));
            mapdata.Add("meta", "");
            mapdata.Add("version", "");

            // These flags go as "True" or "False" from bool.ToString(), not lower-cased as in
            // askupload.
            mapdata.Add("iscreatefile", Uri.EscapeDataString(createfile_onlykass.ToString()));
            mapdata.Add("iscreateversion", Uri.EscapeDataString(createversion_onlykass.ToString()));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply is the only case that returns false. Otherwise the reply passes
            // through toDataString and true is returned.
            if (respjson == null || respjson.Length == 0)
            {
                return false;
            }

            kabala.sdk.ResponseJSON.toDataString(respjson);
            return true;
        }

        /**
		 * 向kabala申请一个文件的预览Url
		 * 注： 该url并非永久有效
		 */
        public static String askviewurl(String filepath, String datahash, int timeoutseconds)
        {
            // filepath has no null guard: Uri.EscapeDataString throws ArgumentNullException on
            // null, so a path is required.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "kaskviewurl");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath));
            // datahash is added without escaping, unlike most fields here, and hopesrvs is always
            // empty.
            mapdata.Add("datahash", datahash);
            mapdata.Add("hopesrvs", "");
            mapdata.Add("timeoutseconds", timeoutseconds.ToString());

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            // No empty-reply check is made. Whatever toDataString yields for the reply is returned
            // as the view URL.
            return kabala.sdk.ResponseJSON.toDataString(KHttpSignture.DoPost(url, mapdata, true));
        }

        /**
         * 向kabala申请将文件转换为office文档编辑
         */
        public static String askediturl(String filepath)
        {
            // Only the escaped file path is sent. A null path becomes "".
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "askediturl");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply gives null. Otherwise the string data of the reply is returned.
            if (respjson == null || respjson.Length == 0)
            {
                return null;
            }

            return kabala.sdk.ResponseJSON.toDataString(respjson);

        }

        /**
		 * 锁定文件的编辑
		 */
        public static kabala.sdk.bean.Spacenode lockfile(String filepath)
        {
            // A null path is sent as "".
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "lockfile");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply gives null instead of the updated node.
            if (respjson == null || respjson.Length == 0)
            {
                return null;
            }

            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.Spacenode>(respjson);

        }

        /**
		 * 恢复文件编辑
		 */
        public static kabala.sdk.bean.Spacenode unlockfile(String filepath)
        {
            // This mirrors lockfile with the operation "unlockfile", including the null result on
            // an empty reply.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "unlockfile");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            if (respjson == null || respjson.Length == 0)
            {
                return null;
            }

            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.Spacenode>(respjson);
        }

        /**
		 * 打包
		 */
        public static void zipfile(List<string> paths, string outputpath)
        {
            // The input paths go as one JSON array. A null outputpath is sent as "".
            String pathsJson = JsonConvert.SerializeObject(paths);
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "dozip");
            mapdata.Add("paths", Uri.EscapeDataString(pathsJson == null ? "" : pathsJson));
            mapdata.Add("outputpath", Uri.EscapeDataString(outputpath == null ? "" : outputpath));

            // The URL comes from outputpath, not from any of the input paths.
            String url = KabalaSession.parseSpaceApiOfSpath(outputpath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply throws "zip fail!". Any other reply passes through toDataString and
            // its value is discarded.
            if (respjson == null || respjson.Length == 0)
            {
                throw new System.Exception("zip fail!");
            }

            kabala.sdk.ResponseJSON.toDataString(respjson);
        }

        /**
		 * 解压
		 */
        public static void unzipfile(string filepath, string outputdir)
        {
            // The archive path and target directory are both sent, and the source filepath chooses
            // the URL.
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "dounzip");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            mapdata.Add("outputdir", Uri.EscapeDataString(outputdir == null ? "" : outputdir));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // An empty reply throws "unzip fail!". Otherwise toDataString runs and nothing is
            // returned.
            if (respjson == null || respjson.Length == 0)
            {
                throw new System.Exception("unzip fail!");
            }

            kabala.sdk.ResponseJSON.toDataString(respjson);
        }

        public static kabala.sdk.bean.Download askpdfdownload(String filepath, String datahash)
        {
            // Requests a Download for the given file and data hash. A null in either becomes "".
            Dictionary<string, object> mapdata = new Dictionary<string, object>();
            mapdata.Add("op", "askpdfdownload");
            mapdata.Add("filepath", Uri.EscapeDataString(filepath == null ? "" : filepath));
            mapdata.Add("datahash", Uri.EscapeDataString(datahash == null ? "" : datahash));

            String url = KabalaSession.parseSpaceApiOfSpath(filepath);
            String respjson = KHttpSignture.DoPost(url, mapdata, true);
            // Unlike askdownload, an empty reply throws instead of reaching toData.
            if (respjson == null || respjson.Length == 0)
            {
                throw new System.Exception("askpdfdownload fail!");
            }

            return kabala.sdk.ResponseJSON.toData<kabala.sdk.bean.Download>(respjson);

        }

        /// <summary>
        /// Returning true asks querySubFiles to fetch the next page. Returning false ends the whole
        /// traversal, including the file phase if it has not started yet.
        /// </summary>
        public delegate bool QueryDirPageCallback(List<kabala.sdk.bean.Spacenode> snodes);
        /**
		 * querydirs 翻页查询时使用的回调 页内查询不使用回调
		 */

        /**
		 * 遍历这个dirpath以下的所有文件夹或者文件
		 * callback 回调函数 返回true将继续翻页 
		 */
        public static void querySubFiles(String dirpath, bool querydir, bool queryfile, QueryDirPageCallback callback)
        {
            // A null dirpath returns at once. An empty string is not caught here and is queried
            // like any other path.
            if (dirpath == null)
            {
                return;
            }

            // Asking for neither directories nor files returns without any request.
            if (querydir == false && queryfile == false)
            {
                return;
            }

            List<kabala.sdk.bean.Spacenode> snodes = null;
            // This is the page size. A page shorter than this is taken as the last one.
            int limit = 100;
            if (querydir)
            {
                String pagephath = "";
                while (true)
                {
                    // Each directory page uses the default query term, depth 0, no sort field,
                    // ascending order and simplified nodes.
                    snodes = querydirs(dirpath, "", 0, limit, pagephath, "", true, true);
                    // A null or empty page ends the directory phase, and the file phase still
                    // runs.
                    if (snodes == null || snodes.Count == 0)
                    {
                        break;
                    }

                    // Stopping here skips the file phase entirely.
                    if (callback(snodes) == false)
                    {
                        //回调函数要求停止
                        return;
                    }

                    // With 250 matching directories the pages hold 100, 100 and 50 entries, and
                    // the short third page ends the loop without a fourth request. With exactly
                    // 200, a third request is made, comes back empty, and the loop ends at the
                    // empty check.
                    if (snodes.Count < limit)
                    {
                        break;
                    }

                    // The path of the last node on a page becomes the cursor for the next request.
                    // The list is then cleared, so a callback that keeps the list reference sees
                    // it empty afterwards and must copy what it needs. A 200 ms pause follows
                    // before the next page.
                    pagephath = snodes[snodes.Count - 1].path;
                    snodes.Clear();

                    //进入下一次循环 休息一下 
                    System.Threading.Thread.Sleep(200);
                }

                // Clears the last directory page once the loop ends.
                if (snodes != null)
                {
                    snodes.Clear();
                }
            }

            // 查询文件
            if (queryfile)
            {
                // The cursor restarts from empty for files. The loop repeats the directory paging
                // rules with queryfiles.
                String pagephath = "";
                while (true)
                {
                    snodes = queryfiles(dirpath, "", 0, limit, pagephath, "", true, true);
                    if (snodes == null || snodes.Count == 0)
                    {
                        break;
                    }

                    // A false return ends the traversal here as well.
                    if (callback(snodes) == false)
                    {
                        //回调函数要求停止
                        return;
                    }

                    // A short page is the last file page.
                    if (snodes.Count < limit)
                    {
                        break;
                    }

                    // The last file path becomes the next cursor, the page is cleared, and the
                    // same 200 ms pause follows.
                    pagephath = snodes[snodes.Count - 1].path;
                    snodes.Clear();

                    //进入下一次循环 休息一下 
                    System.Threading.Thread.Sleep(200);
                }
            }

            // Clears and drops whichever page the last loop left behind.
            if (snodes != null)
            {
                snodes.Clear();
                snodes = null;
            }

        }


    }
}
