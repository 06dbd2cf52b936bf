using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Quametix.Tests")]
