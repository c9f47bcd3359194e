/*
 * Checks against the real current-user registry that autostart reads back after enabling and
 * disabling, and that disabling twice succeeds.
 */
using Xunit;

namespace TalnoTec.Tests
{
    public class AutoStartTests
    {
        [Fact]
        public void SetEnabled_OnThenOff_IsReadBack()
        {
            AutoStart.SetEnabled(true);
            Assert.True(AutoStart.IsEnabled());
            AutoStart.SetEnabled(false);
            Assert.False(AutoStart.IsEnabled());
            AutoStart.SetEnabled(false);
            Assert.False(AutoStart.IsEnabled());
        }
    }
}
