/*
 * Console helpers for reading flag-value pairs from the argument array, reading a masked password
 * and writing a file with errors reported on screen. Both argument readers share one matching
 * rule: a token matches when, after trimming whitespace and leading slashes, it equals
 * parameterName case-insensitively, and its value is the token that follows.
 */
using System;
using System.Collections.Generic;

namespace Dalraren.Common.Console
{
    public class ConsoleHelper
    {
        /// <summary>
        /// Returns the value after the first match, "" when the matching flag is the last token,
        /// and null when nothing matches; args {"/Out", "a.txt"} with "out" give "a.txt".
        /// </summary>
        public static string GetCommandLineParameterValue(string[] args, string parameterName)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Trim().ToUpper().TrimStart('/') == parameterName.ToUpper())
                {
                    if (i + 1 < args.Length)
                    {
                        return args[i + 1];
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            //not found
            return null;
        }

        /// <summary>
        /// Collects the following token for every match, in order: {"/in","a","/in","b"} gives [a,
        /// b], no match gives an empty list, and a matching flag at the end throws
        /// ArgumentNullException.
        /// </summary>
        public static List<string> GetCommandLineParameterValues(string[] args, string parameterName)
        {
            var parameterValues = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Trim().ToUpper().TrimStart('/') == parameterName.ToUpper())
                {
                    if (i + 1 < args.Length)
                    {
                        parameterValues.Add(args[i + 1]);
                    }
                    else
                    {
                        throw new ArgumentNullException(parameterName, "Parameter is empty");
                    }
                }
            }
            return parameterValues;
        }

        /// <summary>
        /// Keys are read without echo and an asterisk is printed for each; Backspace erases one
        /// asterisk and drops the last character, and is ignored when nothing has been typed.
        /// </summary>
        public static string ReadPassword()
        {
            System.Collections.Generic.Stack<string> stack = new System.Collections.Generic.Stack<string>();
            ConsoleKeyInfo info = System.Console.ReadKey(true);
            while (info.Key != ConsoleKey.Enter)
            {
                if (info.Key != ConsoleKey.Backspace)
                {
                    System.Console.Write("*");
                    stack.Push(info.KeyChar.ToString());
                }
                else if (stack.Count > 0)
                {
                    //move back, erase, move back
                    System.Console.SetCursorPosition(System.Console.CursorLeft - 1, System.Console.CursorTop);
                    System.Console.Write(" ");
                    System.Console.SetCursorPosition(System.Console.CursorLeft - 1, System.Console.CursorTop);
                    stack.Pop();
                }
                info = System.Console.ReadKey(true);
            }
            System.Console.WriteLine();
            // Stack.ToArray lists the newest entry first, so typing a, b, c yields {c, b, a},
            // which is reversed to "abc".
            string[] arr = stack.ToArray();
            Array.Reverse(arr);
            return string.Join(string.Empty, arr);
        }

        /// <summary>
        /// Only IOException is handled: the file name is printed and the method waits for a line of
        /// input; other exceptions, such as the one IOHelper.WriteToFile raises for blank contents,
        /// propagate.
        /// </summary>
        public static void WriteToFile(string filePath, string script)
        {
            try
            {
                IO.IOHelper.WriteToFile(filePath, script);
            }
            catch (System.IO.IOException)
            {
                System.Console.WriteLine("Error writing " + new Alphaleonis.Win32.Filesystem.FileInfo(filePath).Name);
                System.Console.Write("Press any key...");
                System.Console.ReadLine();
            }
        }
    }
}
