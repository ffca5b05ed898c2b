/*
 * Adds nothing to DatabaseSyncher except where its messages go: the constructor passes the
 * database, output path, object and script collections and actions unchanged to the base, and Info
 * hands each message to a logger.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dalraren.SQLServer;
using Dalraren.SQLServer.SQLObjects;
using NLog;

namespace Dalraren.Servantt.Resources.SQLServer.Scripter.Desktop
{
    /// <summary>
    /// The syncher of the desktop program; its progress goes to NLog.
    /// </summary>
    public class WPFDatabaseSyncher : DatabaseSyncher
    {
        /// <summary>
        /// Static, so every syncher instance writes through one logger named after this class.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public WPFDatabaseSyncher(SQLServerDatabase database, string outputPath, ObservableCollection<SQLObject> existingObjects, ObservableCollection<SQLObject> existingScripts, IEnumerable<Tuple<SQLObject, SqlObjectActionEnum>> actions)
            : base(database, outputPath, existingObjects, existingScripts, actions)
        {
        }

        protected override void Info(string format)
        {
            logger.Info(format);
        }
    }
}
