/*
 * Splits a tokenized command line into an upper-cased command taken from the first token and a
 * list of subcommands. Each token containing "/" opens a subcommand, and the next plain token
 * becomes its content.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENVITOR.Data.Utils
{
    public class ConsoleParser
    {
        public const string COMMAND_SEPARAPOR = "/";

        public static Result Parse(string[] input)
        {
            var result = new Result
            {
                Command = input[0].ToUpperInvariant()
            };
            // For ["run", "/a", "x", "y", "/b"] this gives command RUN, /A with content x and /B
            // with none. y is dropped because /A already has content, plain tokens before any
            // subcommand are dropped, and an empty array throws at input[0].
            for (int i = 1; i < input.Length; i++)
            {
                if (input[i].Contains(COMMAND_SEPARAPOR))
                {
                    result.SubCommands.Add(new Result.SubCommand
                    {
                        Name = input[i].ToUpperInvariant(),
                    });
                }
                else if (!string.IsNullOrEmpty(input[i]))
                {
                    var last = result.SubCommands.LastOrDefault();
                    if (last != null && string.IsNullOrEmpty(last.Content))
                    {
                        last.Content = input[i];
                    }
                }
            }

            return result;
        }

        public class Result
        {
            public string Command { get; set; }

            private readonly List<SubCommand> _args = new List<SubCommand>();

            public List<SubCommand> SubCommands => _args;

            public class SubCommand
            {
                public string Name { get; set; }
                public string Content { get; set; }
            }
        }
    }
}
