using System;
using System.IO;

namespace SharpGsDemo
{
    public class Errorlog
    {
        /// <summary>
        /// Appends a dated line to the error log beside the config file.
        /// </summary>
        public static void WriteError(String Source, String Module, String Message, String Detail, String PharmacyName)
        {
            String LogFile = @"C:\AdvancedRx\ErrorLog.txt";
            File.AppendAllText(LogFile, DateTime.Now + " | " + Source + " | " + Module + " | " + Message + " | " + Detail + " | " + PharmacyName + Environment.NewLine);
        }
    }
}
