using Xunit;

namespace ObnoLia.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void RunnerRuns()
		{
			Assert.Equal(2, 1 + 1);
		}
	}
}
