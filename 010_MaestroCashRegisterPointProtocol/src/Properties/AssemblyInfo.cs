using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Maestro.Tests")]
