/*
 * Checks that Resolve turns Minecraft's exit code and output lines into a user message. When
 * several lines match, the first rule's message wins; when nothing matches, the message names the
 * exit code.
 */
using TelleLor.Application.Launching;

namespace TelleLor.Tests.Application;

public sealed class MinecraftFailureMessageResolverTests
{
    [Fact]
    public void The_first_matching_rule_wins()
    {
        var message = MinecraftFailureMessageResolver.Resolve(1,
            ["java.lang.ClassNotFoundException: x", "Exception in class transformer"]);

        Assert.StartsWith("Falló la compatibilidad de Java", message);
    }

    [Fact]
    public void Unknown_output_falls_back_to_the_exit_code()
    {
        Assert.Equal("Minecraft cerró con error 137. Diagnóstico enviado automáticamente.",
            MinecraftFailureMessageResolver.Resolve(137, ["nothing known"]));
    }
}
