using Dalraren.SQLServer;
using NLog;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter.Desktop
{
    /// <summary>
    /// The in-memory scripter of the desktop program; its progress goes to NLog.
    /// </summary>
    public class WPFMemoryDatabaseScripter : MemoryDatabaseScripter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public WPFMemoryDatabaseScripter(SQLServerDatabase database) : base(database)
        {
        }

        protected override void Info(string format)
        {
            logger.Info(format);
        }
    }
}
