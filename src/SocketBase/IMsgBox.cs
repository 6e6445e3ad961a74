/*
 * Declares a message-box contract with two Show overloads: message only, or message with title and
 * response strings.
 */
namespace Socket.SocketBase
{
    public interface IMsgBox
    {
        void Show(string msg);
        void Show(string msg, string title, string response);
    }
}
