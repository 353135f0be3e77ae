using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("JalvaRel.Server.Diagnostic.Tools.Tests")]
