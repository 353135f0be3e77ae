/*
 * Attaches a description, an input text and argument texts to a method; it applies only to methods
 * and is not inherited.
 */
using System;

namespace JalvaRel.Server.ComplexSignals
{
    /// <summary>Описание метода расчета</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class MTDescriptionAttribute : Attribute
    {
        /// <summary>Описание метода</summary>
        public MTDescriptionAttribute(string text, string input, params string[] args)
        {
            // With no argument texts given, params makes Args an empty array.
            Args = args;
            Text = text;
            Input = input;
        }

        /// <summary>Параметры входящие</summary>
        public string[] Args { get; private set; }

        /// <summary>Описание</summary>
        public string Text { get; private set; }

        /// <summary>Параметры входящие</summary>
        public string Input { get; private set; }
    }
}
