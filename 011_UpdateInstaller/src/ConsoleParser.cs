/*
 * Splits a console argument array into an uppercased command and a list of subcommands marked by a
 * slash, each able to take one following value; Parse builds a Result in a single pass over the
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UpdateInstaller
{
    public class ConsoleParser
    {
        public const string COMMAND_SEPARAPOR = "/";

        /// <summary>
        /// input needs at least one element, since input[0] is read unconditionally. Example:
        /// ["run", "/a", "x", "y", "/b"] gives Command "RUN", subcommand "/A" with Content "x" and
        /// "/B" with no content; "y" is dropped because "/A" already holds a value.
        /// </summary>
        public static ConsoleParser.Result Parse(string[] input)
        {
            ConsoleParser.Result result = new ConsoleParser.Result();
            result.Command = input[0].ToUpperInvariant();

            for (int i = 1; i < input.Length; i++)
            {
                // Contains matches a slash anywhere, so a value such as "c:/temp" also becomes a
                // subcommand.
                if (input[i].Contains(COMMAND_SEPARAPOR))
                {
                    result.SubCommands.Add(new
                        Result.SubCommand { Name = input[i].ToUpperInvariant() });
                }
                else if (!string.IsNullOrEmpty(input[i]))
                {
                    // se o elemento atual nao for comando, coloca o
                    // valor do elemento na propriedade content do ultimo elemento da lista.
                    Result.SubCommand currentSubCommand = result.SubCommands.LastOrDefault();
                    if ((currentSubCommand != null) &&
                        (string.IsNullOrEmpty(currentSubCommand.Content)))
                    {
                        currentSubCommand.Content = input[i];
                    }
                } 
            }

            return result;
        }
        
        public class Result
        {            
            public string Command { get; set; }

            private readonly List<SubCommand> _args =
                new List<SubCommand>();

            public List<SubCommand> SubCommands
            {
                get
                {
                    return _args;
                }
            }

            public class SubCommand
            {
                public string Name { get; set; }

                public string Content { get; set; }
            }
        }
    }
}
