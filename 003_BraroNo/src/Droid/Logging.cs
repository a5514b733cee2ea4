/*
 * Appends each message as given, with no newline added, to the file that FileName names.
 */
using System.IO;
using BraroNo;

namespace BraroNo.Droid
{
    public class Logging : ILogging
    {
        public string FileName
        {
            get;
            set;
        }

        public void WriteLog(string msg)
        {
            File.AppendAllText(FileName, msg);
        }
    }
}
