/*
 * Feeds UTF-8 chunks to a SocketAdhesionHandle with the "&sup;" terminator and collects what
 * CommLineEvent raises, checking that frames come whole and in order whether several share a chunk
 * or one is split, even inside the terminator.
 */
using System.Text;
using Socket.SocketBase;
using Xunit;

public class SocketAdhesionHandleTests
{
    static List<string> Frames(params string[] chunks)
    {
        var frames = new List<string>();
        var handle = new SocketAdhesionHandle(Encoding.UTF8, "&sup;");
        handle.CommLineEvent += frames.Add;
        foreach (string chunk in chunks)
            handle.AddData(Encoding.UTF8.GetBytes(chunk));
        return frames;
    }

    [Fact]
    public void FramesStuckTogetherInOneChunkComeOneByOne()
    {
        Assert.Equal(new[] { "{\"a\":1}", "heartbeat", "{\"b\":\"群\"}" }, Frames("{\"a\":1}&sup;heartbeat&sup;{\"b\":\"群\"}&sup;"));
    }

    [Fact]
    public void FrameCutAcrossChunksComesWhole()
    {
        Assert.Equal(new[] { "{\"a\":1}", "{\"b\":\"群公告\"}" }, Frames("{\"a\":1}&sup;{\"b\":\"群", "公告\"}&su", "p;"));
    }
}
