/*
 * Defines the control contract a job implements, covering start, pause, cancel, normal running,
 * error handling and exit checks, plus a JobStatus enum whose six values are numbered 1 to 6.
 */
namespace kabala.ui
{

    public interface JobInterface
    {
        JobStat stat();
        //开始
        void start();
        //暂停
        void pause();
        //取消
        void cancel();
        //Job中的正常运行
        void running();

        //出现异常时的处理，状态是否是运行中，如果是就设为FAIL，结束。
        void handleError();
        // 清理数据 ，强制移除
		/// <returns> 是否退出</returns>
		bool isExit();
    }
    public enum JobStatus 
    {
         
        RUN = 1, 
        PAUSE = 2, 
        OVER = 3, 
        CANCEL = 4, 
        EXIT = 5,
        Error = 6
    };
}
