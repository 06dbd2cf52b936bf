using System.Reflection;
using System.Runtime.CompilerServices;

// build and revision from the build time: the About box derives the build day from the build number
[assembly: AssemblyVersion("1.0.*")]
[assembly: InternalsVisibleTo("Quametix.Tests")]
