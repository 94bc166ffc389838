/*
 * Registers a handler for each of two message types on the shared EventAggregator instance, sends
 * one ChangeInfoAgentMessage, and checks that only the handler for that type ran.
 */
using AgentManager.BLL.EventAggregator;
using Xunit;

namespace AgentManager.Tests
{
    public class EventAggregatorTests
    {
        [Fact]
        public void MessageReachesOnlyHandlersOfItsType()
        {
            string received = null;
            bool otherCalled = false;
            // Joining Info and Index lets one assertion check both fields: "agent" and 3 give
            // "agent3".
            EventAggregator.GetInstance().RegisterHandler<ChangeInfoAgentMessage>(m => received = m.Info + m.Index);
            EventAggregator.GetInstance().RegisterHandler<ChangeStatusAgentMessage>(m => otherCalled = true);

            EventAggregator.GetInstance().SendMessage(new ChangeInfoAgentMessage { Info = "agent", Index = 3 });

            Assert.Equal("agent3", received);
            Assert.False(otherCalled);
        }
    }
}
