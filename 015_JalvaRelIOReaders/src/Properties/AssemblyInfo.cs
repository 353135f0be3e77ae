using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("JalvaRel.IO.Tests")]
