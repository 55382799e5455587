using System.Runtime.CompilerServices;

// The tests reach ExternalObject's window events, which are internal
[assembly: InternalsVisibleTo("Tests")]
