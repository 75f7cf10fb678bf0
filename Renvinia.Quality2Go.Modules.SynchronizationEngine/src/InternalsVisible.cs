using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Renvinia.Quality2Go.Tests")]
