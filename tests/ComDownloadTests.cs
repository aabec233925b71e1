using Xunit;

namespace BradeLin
{
    public class ComDownloadTests
    {
        [Fact]
        public void COM_open_returns_false_on_a_port_that_does_not_exist()
        {
            Assert.False(new ComDownload().COM_open("/dev/ttyBradeLinNone", "115200"));
        }
    }
}
