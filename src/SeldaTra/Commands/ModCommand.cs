/*
 * Base class for console commands. Register wraps each command in a Terminal.ConsoleCommand whose
 * callback builds a CommandInput from the console args and context, then runs the command; a null
 * Options list becomes an empty one.
 */
using System.Collections.Generic;

namespace SeldaTra.Commands;

internal abstract class ModCommand
{
    public abstract string Name { get; }
    public abstract string Help { get; }

    public abstract void Run(CommandInput input);
    public virtual bool IsCheat => false;
    public virtual List<string> Options() => null;

    public static void Register(params ModCommand[] commands)
    {
        foreach (var command in commands)
            new Terminal.ConsoleCommand(
                command.Name,
                command.Help,
                c => command.Run(new CommandInput(c.Args, c.Context)),
                command.IsCheat,
                false,
                false,
                false,
                false,
                false,
                () => command.Options() ?? new List<string>());
    }
}
