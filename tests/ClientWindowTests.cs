using Xunit;

namespace PriveVel.Tests
{
    public class ClientWindowTests
    {
        [Fact]
        public void ServerAndCharacterComeFromProcessAndTitle()
        {
            Assert.Equal("ultra", ClientWindow.ServerOfProcess("xxxotsultra"));
            Assert.Equal("", ClientWindow.ServerOfProcess("XXXOTS"));
            var w = new ClientWindow { Pid = 7, Title = "Tibia - Nick ", Server = "ultra" };
            Assert.Equal("Nick", w.CharacterName);
            Assert.Equal("Nick  (ULTRA)  [PID 7]", w.ToString());
            Assert.Equal("(ekran logowania)  [PID 8]", new ClientWindow { Pid = 8, Title = "Tibia" }.ToString());
        }
    }
}
