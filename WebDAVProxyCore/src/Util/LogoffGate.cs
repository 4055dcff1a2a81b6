/*
 * Holds two process-wide flags shared between logoff cleanup and a keep-alive producer thread. One
 * tells producers to stay quiet while cleanup runs; the producer sets the other while busy so
 * cleanup can wait for it. Both fields are volatile, so each thread reads the latest value without
 * a lock.
 */
namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// 注销门（Logoff Gate）：
    /// 注销触发的那一刻打开（true）。期间会向服务器发起"生产脏操作"的路径
    /// 必须先看这个门，直接跳过。
    /// 本类还记录"保活线程"的 busy 标志，注销时等它跑完本轮再继续清理。
    /// </summary>
    public static class LogoffGate
    {
        /// <summary>整个注销周期内保持 true；关闭即恢复正常。</summary>
        private static volatile bool cleaning = false;
        /// <summary>"保活线程"当前是否正忙着完成一轮处理。</summary>
        private static volatile bool producerBusy = false;

        /// <summary>注销清理正在进行时为 true；此时"产生脏操作"的路径必须跳过。</summary>
        public static bool IsCleaning
        {
            get
            {
                return cleaning;
            }
        }

        /// <summary>由注销清理路径调用，使后续生产操作直接跳过。</summary>
        public static void EnterCleanup()
        {
            // Checked first so the log line is written only on the change from closed to open.
            if (!cleaning)
            {
                cleaning = true;
                LogUtil.LogInfo("[LogoffCleanup] - Logoff gate opened; data producers stay silent until the next logon.");
            }
        }

        /// <summary>关门：恢复正常操作。</summary>
        public static void ExitCleanup()
        {
            if (cleaning)
            {
                cleaning = false;
                LogUtil.LogInfo("[LogoffCleanup] - Logoff gate closed; normal operation resumes.");
            }
        }

        /// <summary>保活线程标记：注销时要先等它跑完本轮。</summary>
        public static bool IsProducerBusy
        {
            get
            {
                return producerBusy;
            }
        }

        /// <summary>由保活线程调用：标记自己忙/空。</summary>
        public static void SetProducerBusy(bool busy)
        {
            // No check or logging here; the last writer's value wins.
            producerBusy = busy;
        }
    }
}
