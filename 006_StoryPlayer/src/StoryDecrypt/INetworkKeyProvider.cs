/*
 * Adds connection control to a key provider: set host, port and reconnect flag, open, close,
 * reconnect, and set a session id.
 */
using System.Threading.Tasks;

namespace StoryDecrypt
{
    public interface INetworkKeyProvider : IKeyProvider
    {
        void Init(string host, int port, bool autoReconnect = true);
        Task Open();
        Task Close();
        void SetSessionId(byte[] sessionId);
        Task ReconnectAsync();
    }
}
