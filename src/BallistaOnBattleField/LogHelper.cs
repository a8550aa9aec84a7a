/*
 * Appends one line, stamped with the current time and the className label, to a daily file named
 * MW_ plus the date, creating the directory and file when missing. The directory comes from the
 * first call that passes a path other than "*" and is kept after that. It is joined to the file
 * name with no separator, so it must end with one.
 */
using System;
using System.IO;

namespace BallistaOnBattleField
{
    internal class LogHelper
    {
        private static string thePath = "*";
        public static void WriteToFile(string errorMessage, string className, string optionPath = "*")
        {
            DateTime now = System.DateTime.Now;
            string day_str = string.Format("{0:yyyy-MM-dd}", now);
            string fn = string.Format("MW_{0}.log", day_str);
            fn = fn.Replace("/", "-");
            if (thePath == "*")
            {
                thePath = optionPath;
            }
            string path = $"{thePath}{fn}";
            if (!Directory.Exists(thePath))
            {
                Directory.CreateDirectory(thePath);
            }
            if (!File.Exists(path))
            {
                File.Create(path).Close();
            }
            using (StreamWriter w = File.AppendText(path))
            {
                w.WriteLine($"[{DateTime.Now} ON {className}] : {errorMessage}");
            }
        }
    }
}
