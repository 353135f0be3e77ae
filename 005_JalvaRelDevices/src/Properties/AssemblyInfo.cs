using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("JalvaRel.Configuration.Tests")]
