using NLog;
using NLog.Config;
using NLog.Targets;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// The program's log: one file a day in the logs folder beside the exe. WriteLog records
    /// events at Info level, WriteLine finer tracing at Debug level; both reach the same file.
    /// </summary>
    public static class NLogService
    {
        private static readonly Logger _logger = CreateLogger();

        private static Logger CreateLogger()
        {
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = "${basedir}/logs/${shortdate}.log",
                Layout = "${longdate} [${threadid}] ${level:uppercase=true} ${message}",
                Encoding = System.Text.Encoding.UTF8,
            };
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
            LogManager.Configuration = config;
            return LogManager.GetLogger("DepthTransformer");
        }

        public static void WriteLog(string msg)
        {
            _logger.Info(msg);
        }

        public static void WriteLine(string msg)
        {
            _logger.Debug(msg);
        }
    }
}
