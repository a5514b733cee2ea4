/*
 * Contract for writing log messages to a file whose name can be set.
 */
namespace BraroNo
{
    public interface ILogging
    {
        string FileName { get; set; }
        void WriteLog(string msg);
    }
}
