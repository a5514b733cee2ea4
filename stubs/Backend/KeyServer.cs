// Stand-in for the app's backend: the key server. Frames are ver:u8(=1) type:u8 seq:u16 bodyLen:u16 body, big-endian
// (shared/notes/code-storyplayer.md 4b). The client's session key arrives RSA-encrypted under a key no stand-in has,
// so no content key can be issued: media are served unencrypted, RestoreSession and SetBaby are answered with Ack,
// GetKey with Nack NoFileSegment, anything else with Nack InvalidOperation.
using System.Net.Sockets;

namespace Backend
{
    public static class KeyServer
    {
        const byte RestoreSession = 3, GetKey = 4, SetBaby = 5, Ack = 200, Nack = 201, NoFileSegment = 7, InvalidOperation = 100;

        public static async Task Serve(TcpClient client)
        {
            var stream = client.GetStream();
            var head = new byte[6];
            while (true)
            {
                await stream.ReadExactlyAsync(head);
                if (head[0] != 1) return;
                await stream.ReadExactlyAsync(new byte[(head[4] << 8) | head[5]]);
                byte[] reply = head[1] switch
                {
                    RestoreSession or SetBaby => [1, Ack, head[2], head[3], 0, 0],
                    GetKey => [1, Nack, head[2], head[3], 0, 2, 0, NoFileSegment],
                    _ => [1, Nack, head[2], head[3], 0, 2, 0, InvalidOperation],
                };
                await stream.WriteAsync(reply);
            }
        }
    }
}
