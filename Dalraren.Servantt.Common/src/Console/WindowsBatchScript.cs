/*
 * Builds the text of a Windows batch script in a private StringBuilder, and ToString returns
 * everything accumulated. AddBatchHeader prepends a header that turns echo off. It can also
 * relaunch the script under a given user through runas when the current user or domain differs. It
 * then changes to the script's own folder. The header is inserted at position 0, so a second call
 * puts its header ahead of the first.
 */
using System.Text;

namespace Dalraren.Servantt.Common.Console
{
    public class WindowsBatchScript
    {
        StringBuilder sb { get; set; }

        public WindowsBatchScript()
        {
            sb = new StringBuilder();
        }

        public void AddBatchHeader(string batchFileName, string userName, string userDomain)
        {
            StringBuilder sbSuperUserCheck = new StringBuilder();

            sbSuperUserCheck.AppendLine("@echo off"); //Desabilita echo

            // The user check is written only when both userName and userDomain are non-empty;
            // otherwise the header is just echo off plus pushd.
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(userDomain))
            {
                string safeUserName = EscapeBatchValue(userName);
                string safeUserDomain = EscapeBatchValue(userDomain);

                sbSuperUserCheck.AppendLine(@"REM Verificando superusuario");
                sbSuperUserCheck.AppendLine("IF /I NOT [%USERNAME%]==[" + safeUserName + "] GOTO NonSuperUser");
                sbSuperUserCheck.AppendLine("IF /I NOT [%USERDOMAIN%]==[" + safeUserDomain + "] GOTO NonSuperUser");
                sbSuperUserCheck.AppendLine("GOTO SuperUserOK");
                sbSuperUserCheck.AppendLine(":NonSuperUser");
                // %~dp0 expands to the running script's folder, so runas starts this same file as
                // user@domain; the following pause and exit end the current copy.
                sbSuperUserCheck.AppendLine(@"runas /user:" + safeUserName + @"@" + safeUserDomain + @" ""%~dp0" + batchFileName + @" %~dp0\""");
                sbSuperUserCheck.AppendLine("pause");
                sbSuperUserCheck.AppendLine(@"exit /B %ERRORLEVEL%");
                sbSuperUserCheck.AppendLine(":SuperUserOK");
            }

            sbSuperUserCheck.AppendLine("pushd %~dp0");
            sbSuperUserCheck.AppendLine("echo Diretorio atual: %CD%");

            sbSuperUserCheck.AppendLine("");
            sbSuperUserCheck.AppendLine("");

            sb.Insert(0, sbSuperUserCheck.ToString());
        }

        public override string ToString()
        {
            return sb.ToString();
        }

        private static string EscapeBatchValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // The caret is doubled first so the carets added for the other characters are not
            // doubled again: a&b becomes a^&b, and 50% becomes 50%%.
            return value.Replace("^", "^^")
                        .Replace("&", "^&")
                        .Replace("|", "^|")
                        .Replace("<", "^<")
                        .Replace(">", "^>")
                        .Replace("%", "%%");
        }
    }




}
