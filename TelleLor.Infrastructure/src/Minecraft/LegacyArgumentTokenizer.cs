/*
 * Splits a legacy Minecraft argument string into tokens on whitespace outside quotes. Single or
 * double quotes group text and are dropped, so `--a "b c" 'd"e'` yields --a, b c and d"e. A quote
 * of the other kind inside a quoted section is kept as text. Quoted and unquoted text next to each
 * other join into one token, and an empty pair of quotes adds nothing.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelleLor.Application.Abstractions;
using TelleLor.Application.Exceptions;
using TelleLor.Domain.Accounts;
using TelleLor.Domain.Launching;
using TelleLor.Domain.Settings;

namespace TelleLor.Infrastructure.Minecraft;

public static class LegacyArgumentTokenizer
{
    public static IReadOnlyList<string> Tokenize(string commandLine)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        char? quote = null;
        foreach (var character in commandLine)
        {
            if (character is '"' or '\'')
            {
                if (quote == character)
                {
                    quote = null;
                }
                else if (quote is null)
                {
                    quote = character;
                }
                else
                {
                    current.Append(character);
                }
                continue;
            }
            if (char.IsWhiteSpace(character) && quote is null)
            {
                if (current.Length > 0)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
            }
            else
            {
                current.Append(character);
            }
        }
        // A quote still open at the end means the input was malformed, so this throws instead of
        // returning partial tokens.
        if (quote is not null) throw new FormatException("Los argumentos de Minecraft contienen una comilla sin cerrar.");
        if (current.Length > 0) result.Add(current.ToString());
        return result;
    }
}
