using System.Linq;

namespace SeldaTra.Commands;

// The console callback's args carry the command word itself; these carry the arguments only
internal sealed class CommandInput
{
    public CommandInput(string[] fullArgs, Terminal terminal)
    {
        // A null or one-element array gives an empty Args, never null.
        Args = fullArgs != null && fullArgs.Length >= 2 ? fullArgs.Skip(1).ToArray() : System.Array.Empty<string>();
        Terminal = terminal;
    }

    public string[] Args { get; }

    public Terminal Terminal { get; }
}
