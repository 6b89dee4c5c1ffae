using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.ImageSitemap.Logger
{
    /// <summary>
    /// The plugin's debug log: one file under the content root, which only the admin hands out
    /// </summary>
    public class ZENDATRALogger
    {
        private readonly bool _withTime;

        public ZENDATRALogger(bool withTime)
        {
            _withTime = withTime;
        }

        /// <summary>
        /// Gets the log file's full path
        /// </summary>
        public string GetLogFilePath()
        {
            return EngineContext.Current.Resolve<INopFileProvider>().MapPath(ImageSitemap.PluginLog.Folder + ImageSitemap.PluginLog.SystemName + ".log");
        }

        /// <summary>
        /// Appends a line to the log
        /// </summary>
        public async Task LogMessageAsync(string message)
        {
            var path = GetLogFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.AppendAllTextAsync(path, (_withTime ? $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} " : "") + message + Environment.NewLine);
        }

        /// <summary>
        /// Empties the log
        /// </summary>
        public void ClearLogFile()
        {
            var path = GetLogFilePath();
            if (File.Exists(path))
                File.WriteAllText(path, "");
        }

        /// <summary>
        /// Reads the log; null when there is none
        /// </summary>
        public async Task<byte[]> ReadAllBytesAsync()
        {
            var path = GetLogFilePath();
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }
    }
}
