/*
 * Helpers built on KabalaSpace. getspacenodes splits a path list into batches of at most 100 and
 * joins the getnodes results. snodesToMap and findSpacenode look nodes up by path, ignoring case.
 * blukMkdirs reduces a list of directories to distinct deepest paths, asks which already exist
 * through getspacenodes and snodesToMap, and calls KabalaSpace.mkdir for each of the others.
 */
using System;
using System.Collections.Generic;
using kabala.sdk.bean;
using com.zalsalio.kabala.commons;


namespace kabala.sdk
{
    public class KabalaUtils
    {
        /// <summary>
        //截取数组查询,解决超量查询成功问题
        //对结果没有强制排序
        /// </summary>
        public static List<kabala.sdk.bean.Spacenode> getspacenodes(List<string> paths, int partsize, bool simplifynode)
        {
            // A null or empty list returns null without any request.
            if (paths == null || paths.Count == 0)
            {
                return null;
            }

            // A batch size of zero or less, or above 100, becomes 100. blukMkdirs passes 1000, so
            // it gets 100.
            if (partsize <= 0 || partsize > 100)
            {
                partsize = 100; //超量 ，与服务器端对应
            }

            int canItake = paths.Count; //可以瓜分的总量

            try
            {
                // A list that fits in one batch is passed straight through, so a null from
                // getnodes comes back unchanged.
                if (canItake <= partsize)
                {
                    return KabalaSpace.getnodes(paths, simplifynode);
                }

                List<kabala.sdk.bean.Spacenode> result = new List<kabala.sdk.bean.Spacenode>();
                // For 250 paths with a batch size of 100, ix runs 0, 100 and 200, and the batch
                // counts are 100, 100 and 50. Null or empty batches are skipped, so the result can
                // be shorter than the input and its entries do not line up with input indexes.
                for (int ix = 0; ix < canItake; ix += partsize)
                {
                    int shengyu = canItake - ix;
                    int count = partsize;
                    if (shengyu < partsize)
                    {
                        count = shengyu;
                    }

                    List<kabala.sdk.bean.Spacenode> datas = KabalaSpace.getnodes(paths.GetRange(ix, count), simplifynode);
                    if (datas != null && datas.Count > 0)
                    {
                        result.AddRange(datas);
                    }
                }

                return result;
            }
            catch (Exception e)
            {
                // An exception from any batch is logged and the method returns null, dropping the
                // batches already fetched.
                KLogs.error(e);
            }

            return null;
        }

        /// <summary>
        ///节点数组转节点字典，方便判断是包含某个path
        /// </summary>
        public static Dictionary<string, Spacenode> snodesToMap(List<Spacenode> snodes)
        {
            // Keys are the lower-cased node paths. A later node whose path differs only in case
            // overwrites an earlier one, and a node with a null path throws.
            Dictionary<string, Spacenode> map = new Dictionary<string, Spacenode>();
            if (snodes == null || snodes.Count == 0)
            {
                return map;
            }

            for (int s = 0; s < snodes.Count; s++)
            {
                map[snodes[s].path.ToLower()] = snodes[s];
            }

            return map;
        }

        /// <summary>
        /// 查找path在snodes中是否存在
        /// </summary>
        public static Spacenode findSpacenode(List<Spacenode> snodes, string spacepath)
        {
            // A null or empty list, or a null or empty path, returns null.
            if (snodes == null || snodes.Count <= 0)
            {
                return null;
            }

            if (spacepath == null || spacepath.Length == 0)
            {
                return null;
            }

            for (int s = 0; s < snodes.Count; s++)
            {
                // The first node whose path matches ignoring case under the current culture is
                // returned.
                if (snodes[s].path.Equals(spacepath, StringComparison.CurrentCultureIgnoreCase))
                {
                    return snodes[s];
                }
            }

            return null;
        }



        /// <summary>
        /// 批量创建目录
        /// </summary>
        public static void blukMkdirs(List<string> dirpaths)
        {
            if (dirpaths == null || dirpaths.Count == 0)
            {
                return;
            }

            // paths collects the reduced set. Each input is merged into the first entry it relates
            // to, or appended if it relates to none.
            List<string> paths = new List<string>();
            for (int f = 0; f < dirpaths.Count; f++)
            {
                string cdir = dirpaths[f];//complete dir

                if (paths.Count <= 0)
                {
                    paths.Add(cdir);
                    continue;
                }

                int contain = -1;
                for (int p = 0; p < paths.Count; p++)
                {
                    // An exact duplicate is kept once. This comparison is case-sensitive, unlike
                    // the existence check further down.
                    if (paths[p].Equals(cdir))
                    {
                        contain = p;
                        break;
                    }

                    // The trailing "/" stops "/ab" from counting as under "/a". If "/a" is stored
                    // and "/a/b" arrives, the entry becomes "/a/b".
                    if (cdir.StartsWith(paths[p] + "/"))
                    {
                        //成为别人的父路径 更换目录
                        paths[p] = cdir;
                        contain = p;
                        break;
                    }

                    // An ancestor of a stored entry is dropped. If "/a/b" is stored and "/a"
                    // arrives, nothing is added.
                    if (paths[p].StartsWith(cdir + "/"))
                    {
                        //无需再用额外的位置存储
                        contain = p;
                        break;
                    }

                }

                if (contain < 0)
                {
                    paths.Add(cdir);
                }
            }

            //待创建的目录集合
            Dictionary<string, Spacenode> pathsmap = snodesToMap(KabalaUtils.getspacenodes(paths, 1000, true));
            // The reduced paths are fetched as simplified nodes. If that lookup fails and returns
            // null, snodesToMap gives an empty map and mkdir is attempted for every path.
            for (int f = 0; f < paths.Count; f++)
            {
                // Existing paths are matched by their lower-cased form, the same way snodesToMap
                // builds its keys.
                if (pathsmap != null && pathsmap.ContainsKey(paths[f].ToLower()))
                {
                    continue;
                }

                // Each mkdir failure is logged and the loop goes on with the next path, so one
                // failure does not stop the rest.
                try
                {
                    //尚未创建
                    KLogs.info("批量创建文件夹", paths[f]);
                    KabalaSpace.mkdir(paths[f], null);
                }
                catch (Exception e)
                {
                    KLogs.error(e);
                }
            }
        }

    }
}
