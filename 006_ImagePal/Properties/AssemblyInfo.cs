using System.Reflection;
using System.Runtime.CompilerServices;

// The update check compares this version with the latest one of the application message file.
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("ImagePal.Tests")]
