/*
 * Holds the shared state of one job: its status, the text shown for progress, and three lists of
 * successful, failed and skipped items. Worker code writes to it, and stat() fills in the derived
 * fields.
 */
using System;
using System.Collections.Generic;

namespace kabala.ui
{
    /**
    * 记录任务处理情况
    */
    public class JobStat
    {
        /** job状态，继续运行，暂停，取消、结束*/
        public JobStatus status { get; set; }

        /** 任务名称，用于记录日志*/
        public String title { get; set; }
        /** 源路径*/
        public String srcpath { get; set; }
        /**目标路径 */
        public String destpath { get; set; }

        /** 统计信息，如上传total 230
          成功 出错 跳过 剩余4 */
        public String totalnumber { get; set; }

        /** 总的任务大小,
         * 如上传 则为未来多少数据，copy，move则为未来多少文件资*/
        public String totalprogress { get; set; }

        /**单任务进度*/
        public String currentprogress { get; set; }


        /// <summary>
        /// Percentage from 0 to 100, filled in by each job's stat().
        /// </summary>
        public int precent { get; set; }

        /**成功的任务信息数组[0]srcpath [1]destpath */
        public List<String[]> successDatas { get; set; }//成功处

        /**错误的任务信息数组[0]srcpath [1]错误信息 */
        public List<String[]> errorDatas { get; set; }//错误处

        /**跳过的任务信息数组[0]srcpath [1]destpath */
        public List<String[]> skipDatas { get; set; }//跳过处

        public override string ToString()
        {
            return "title=" + this.title + "\n"
                   + "srcpath=" + this.srcpath + "\n"
                   + "destpath=" + this.destpath + "\n"
                   + "totalnumber=" + this.totalnumber + "\n"
                   + "totalprogress=" + this.totalprogress + "\n"
                   + "currentprogress=" + this.currentprogress;
        }
    }
}
