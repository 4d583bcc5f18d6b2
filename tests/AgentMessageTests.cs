/*
 * Checks that AgentMessage.TryParse gives null for empty or non-JSON text, arrays, and objects
 * without a string type.
 */
namespace Cafe.Agent.Tests;

public class AgentMessageTests
{
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    [InlineData("""{"type":5}""")]
    [InlineData("""{"payload":{}}""")]
    public void Refuses_what_is_not_a_typed_object(string line) => Assert.Null(AgentMessage.TryParse(line));
}
