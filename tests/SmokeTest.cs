using Xunit;

namespace StellarEffects.Tests
{
    public class SmokeTest
    {
        [Fact]
        public void AuroraIsDrawn()
        {
            using (var game = new Harness("STELLAREFFECTS_AURORA", "{", "body = Kerbin", "}").Start())
            {
                game.Frame();
                Assert.Single(game.Draws("Aurora"));
            }
        }
    }
}
