namespace StoryPlayer.Core
{
    public interface IRpcPacket
    {
        RpcMsgType Type { get; }
    }

    /// <summary>
    /// Bytes go in through AddMsgData. UnpackRpcMsg then returns false until a whole packet is
    /// buffered, since one chunk may hold part of a packet or several packets.
    /// </summary>
    public interface IMsgPackRpcMsg
    {
        byte[] ZlibDictionary { get; set; }

        /// <summary>
        /// 把消息打包成可以发送的格式
        /// </summary>
        /// <param name="request">MsgpackRpc请求信息</param>
        /// <returns>打包好的MsgpackRpc消息</returns>
        byte[] PackRpcMsg(RpcRequest request);

        /// <summary>
        /// 尝试从缓存中解包出来一个RpcPacket，如果反序列化失败会抛出异常
        /// </summary>
        /// <param name="packet"></param>
        /// <returns>
        /// true 成功反出来一个RpcPacket
        /// false 没有完整的RpcPacket可以反序列化
        /// </returns>
        bool UnpackRpcMsg(out IRpcPacket packet);

        /// <summary>
        /// 添加到消息缓存尾端
        /// </summary>
        /// <param name="buffer">数据</param>
        /// <param name="offset">开始位置</param>
        /// <param name="count">数据长度</param>
        void AddMsgData(byte[] buffer, int offset, int count);
    }
}
