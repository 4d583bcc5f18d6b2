namespace Cafe.Agent.Tests;

public class AgentMessageTests
{
    [Fact]
    public void Parses_a_line_and_writes_it_back()
    {
        var message = AgentMessage.TryParse("""{"type":"chat","payload":{"text":"hi"}}""")!;
        Assert.Equal("chat", message.Type);
        Assert.Equal("hi", message.Payload.GetProperty("text").GetString());
        Assert.Equal("""{"type":"chat","payload":{"text":"hi"}}""", message.ToLine());
        Assert.Equal(System.Text.Json.JsonValueKind.Object, AgentMessage.TryParse("""{"type":"x"}""")!.Payload.ValueKind);
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    [InlineData("""{"type":5}""")]
    [InlineData("""{"payload":{}}""")]
    public void Refuses_what_is_not_a_typed_object(string line) => Assert.Null(AgentMessage.TryParse(line));
}
