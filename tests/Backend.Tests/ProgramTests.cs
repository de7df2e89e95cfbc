using Xunit;

namespace Backend.Tests
{
    [Collection("Backend")]
    public class ProgramTests
    {
        [Fact]
        public void StartsTakesAClientListsItAndExits()
        {
            using (BackendProgram program = new BackendProgram())
            using (ChatClient client = new ChatClient())
            {
                client.Register("6543210");

                string listed = program.TypeUntil("listclient", "在线用户:1,在线客户端:1");
                Assert.Contains("用户Id:6543210", listed);
                Assert.True(program.Exit(), "the program did not end on exit");
            }
        }
    }
}
