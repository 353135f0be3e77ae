/*
 * Compiles a body of C# code for a complex signal into an in-memory assembly once, then runs it
 * repeatedly with different input values. The constructor stores the variables and the code and
 * compiles at once, so construction throws when the code does not compile. The compiled method
 * takes one ComplexValue parameter per variable, sorted by name. Execute passes the values in that
 * same order, which is what pairs each value with its parameter.
 */
using JalvaRel.Server.DB;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Scripting;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JalvaRel.Server.ComplexSignals
{
    /// <summary>Исполнитель кода сложных сигналов</summary>
    public class CodeExecuter
    {
        #region Fields

        /// <summary>
        /// The names of these variables fix the parameter list of the compiled method, and the
        /// parameterless Execute passes their current values.
        /// </summary>
        private readonly IEnumerable<DynamicVariable> _variables;

        private MethodInfo _method;

        private object _instance;

        #endregion

        #region Func & Consts

        /// <summary>
        /// When a signal's code contains one of these names, ComplexSignalProcessor takes the
        /// maximum or the sum of the input values itself and does not compile the code.
        /// </summary>
        public const string GETMVAL = "GetMaxVariableValue";
        public const string GETSVAL = "GetSumVariableValue";

        #endregion

        /// <summary>Код выполнения</summary>
        private readonly string _code;

        /// <summary>Конструктор исполнителя</summary>
        /// <param name="variables">Используемые переменные</param>
        /// <param name="code">Код выполнения</param>
        public CodeExecuter(IEnumerable<DynamicVariable> variables, string code)
        {
            _variables = variables;
            _code = code;
            Compile();
        }

        /// <summary>Код исполнения</summary>
        public string Code => _code;

        #region Using code

        /// <summary>Using</summary>
        private const string USING = "using System.Collections;" +
                                     "using System.Collections.Generic;" +
                                     "using System;" +
                                     "using System.Linq;" +
                                     "using JalvaRel.Server.ComplexSignals;" +
                                     "using Microsoft.CSharp;";

        /// <summary>Компиляция кода</summary>
        private void Compile()
        {
            // Parameters are sorted by name, so variables "b" and "a" give "ComplexValue
            // a,ComplexValue b", and the code refers to each input by its variable name.
            var keys = string.Join(",", _variables.OrderBy(v => v.Name).Select(s => $"ComplexValue {s.Name}"));
            // The stored code becomes the body of a static method returning double, so it must
            // return a double on every path.
            var code = USING +
                       "public class DynamicClass " +
                       "{" +
                       "public static double Execute(" + keys + ") " +
                       "{ " +
                       _code +
                       " }" +
                       "}";

            var assembliesToAdd = new[]
            {
                typeof(object).Assembly,
                typeof(Enumerable).Assembly,
                typeof(ComplexValue).Assembly,
                typeof(Microsoft.CSharp.CSharpCodeProvider).Assembly
            };

            var options = ScriptOptions.Default
                .AddReferences(assembliesToAdd)
                .WithOptimizationLevel(OptimizationLevel.Release);

            var script = CSharpScript.Create(code, options);
            script.Compile();

            var ms = new MemoryStream();

            // Emit writes the assembly bytes into the memory stream; nothing goes to disk.
            var result = script.GetCompilation().Emit(ms);

            if (result.Success)
            {
                var a = Assembly.Load(ms.ToArray());
                var type = a.ExportedTypes.FirstOrDefault(t => t.Name == "DynamicClass");
                _instance = Activator.CreateInstance(type);
                _method = type.GetMethod("Execute");
            }
            else
            {
                // All compiler diagnostics become the exception message, one per line.
                throw new Exception(string.Join(Environment.NewLine, result.Diagnostics.Select(d => d.ToString())));
            }
        }

        /// <summary>Выполнение кода</summary>
        public double Execute(IEnumerable<DynamicVariable> variables)
        {
            var result = double.NaN;

            // NaN is the result when no method was loaded.
            if (_method != null)
            {
                // Values are passed in name order to match the parameter order built in Compile; a
                // different number of values makes Invoke throw.
                result = (double)_method.Invoke(_instance,
                    variables.OrderBy(v => v.Name).Select(v => (object)v.Value).ToArray());
            }

            return result;
        }

        /// <summary>Выполнение кода</summary>
        public double Execute()
        {
            return Execute(_variables);
        }

        #endregion
    }
}
