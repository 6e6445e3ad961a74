namespace Socket.SocketBase
{
    /// <summary>
    /// Implementations decide how message text reaches the user; callers never depend on UI types.
    /// </summary>
    public interface IMsgBox
    {
        void Show(string msg);
        void Show(string v1, string v2, string msg);
    }
}
