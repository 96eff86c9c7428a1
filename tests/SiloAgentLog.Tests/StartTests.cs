using System.IO;
using Xunit;

namespace AppAccessLog.Tests
{
    public class StartTests
    {
        [Fact]
        public void ReaderStartsAndCreatesMissingAfLogEmpty()
        {
            Assert.True(Agent.Reader.Success);
            Assert.True(File.Exists(Agent.Logs("af_event.log")));
            Assert.Equal(0, new FileInfo(Agent.Logs("af_event.log")).Length);
        }
    }
}
