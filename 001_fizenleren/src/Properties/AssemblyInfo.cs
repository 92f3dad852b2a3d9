using System.Runtime.CompilerServices;

// The tests drive the internal DoDisplayParser.
[assembly: InternalsVisibleTo("Maestro.Tests")]
