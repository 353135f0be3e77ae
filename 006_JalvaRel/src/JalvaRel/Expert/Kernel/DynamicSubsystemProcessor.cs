using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace Jalvarel.Expert.Kernel
{
    /// <summary>
    /// Runs the C# code of a subsystem (Subsystem.ProcessorSettings, see DefaultSubsystemCode): the code is
    /// compiled once, in Initialize, as the body of MOutput Execute(MInput input) with 'output' prepared.
    /// </summary>
    public sealed class DynamicSubsystemProcessor : ISubsystemProcessor
    {
        /// <summary>
        /// Assemblies the subsystem code may use besides the kernel and the libraries it is built on.
        /// </summary>
        public static List<Assembly> ExtraReferences { get; } = new List<Assembly>();

        private const string USING = "using System;" +
                                     "using System.Collections.Generic;" +
                                     "using System.Linq;" +
                                     "using JalvaRel.Data;" +
                                     "using JalvaRel.Reporting;" +
                                     "using Jalvarel.Expert.Kernel;";

        private MethodInfo _method;

        /// <summary>
        /// Throws when the code does not compile; the message lists the compiler's diagnostics.
        /// </summary>
        public void Initialize(Subsystem parent)
        {
            var code = USING +
                       "public class DynamicSubsystem " +
                       "{" +
                       "public static MOutput Execute(MInput input) " +
                       "{ " +
                       "var output = new MOutput(input);" + Environment.NewLine +
                       parent.ProcessorSettings + Environment.NewLine +
                       " return output; }" +
                       "}";

            var assemblies = new[]
            {
                typeof(object).Assembly,
                typeof(Enumerable).Assembly,
                typeof(Uri).Assembly,
                typeof(System.Drawing.Color).Assembly,
                typeof(MInput).Assembly,
                typeof(JalvaRel.Data.ISignalValue).Assembly,
                typeof(JalvaRel.Reporting.ReportElement).Assembly,
                typeof(JalvaRel.PdExpert.PDDomain).Assembly,
            }.Concat(ExtraReferences).Distinct();

            var options = ScriptOptions.Default
                .AddReferences(assemblies)
                .WithOptimizationLevel(OptimizationLevel.Release);

            var script = CSharpScript.Create(code, options);
            using (var ms = new MemoryStream())
            {
                var result = script.GetCompilation().Emit(ms);
                if (!result.Success)
                {
                    throw new Exception(string.Join(Environment.NewLine, result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.ToString())));
                }

                var type = Assembly.Load(ms.ToArray()).ExportedTypes.First(t => t.Name == "DynamicSubsystem");
                _method = type.GetMethod("Execute");
            }
        }

        public MOutput Execute(MInput input)
        {
            return (MOutput)_method.Invoke(null, new object[] { input });
        }

        public void Dispose()
        {
            _method = null;
        }
    }
}
