using NLog;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter.Desktop
{
    /// <summary>
    /// The scripts folder reader of the desktop program; its progress goes to NLog.
    /// </summary>
    public class WPFFSScriptsReader : FSScriptsReader
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public WPFFSScriptsReader(string inputPath) : base(inputPath)
        {
        }

        protected override void Info(string format)
        {
            logger.Info(format);
        }
    }
}
