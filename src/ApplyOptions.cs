using System;
using System.Collections.Generic;

namespace ClearDesk
{
    /// <summary>独立更新程序（--apply-update）的参数，见 UpdateApplier.ParseArgs。</summary>
    internal sealed class ApplyOptions
    {
        public string Stage = "";          // --stage：已校验过的新版本文件
        public string Target = "";         // --target：安装文件夹
        public string Data = "";           // --data：数据文件夹（日志、备份、结果）
        public string FromVersion = "";    // --from
        public string ToVersion = "";      // --to
        public int Pid;                    // --pid：要等它退出的旧进程
        /// <summary>最多等旧版本退出这么久，之后结束它。</summary>
        public int WaitMs = 15000;
        public bool NoRestart;             // --no-restart
        public bool Silent;                // --silent：不显示进度窗口
        public List<string> RestartArgs = new List<string>();   // --rarg：重启时带回的参数

        /// <summary>测试钩子：替换某个文件（相对路径）前调用，返回 true 就当这一步失败。</summary>
        public Func<string, bool> FailFor;
        /// <summary>上次会话把顶部任务栏藏起来没放回时，由它放回。</summary>
        public Action RestoreTaskbar;
        /// <summary>进度文字。</summary>
        public Action<string> Status;
    }

    /// <summary>一次更新的结果，也写进 update-result.json 供下次启动报告。</summary>
    internal sealed class ApplyResult
    {
        public bool Ok;
        public bool RolledBack;
        public bool Restarted;
        public string From = "";
        public string To = "";
        public string Time = "";
        public string Message = "";
    }
}
