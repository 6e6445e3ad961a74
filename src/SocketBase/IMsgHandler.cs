/*
 * Internal contract with one method that takes a data string and a title.
 */
namespace Socket.SocketBase
{
    internal interface IMsgHandler
    {
        void ReceiveAnalyticDataToView(string data, string title);
    }
}
