using System.Reflection;
            
[assembly: AssemblyCompany("Renvinia.Quality2Go.Modules.SynchronizationEngine")]
[assembly: AssemblyProduct("Renvinia.Quality2Go.Modules.SynchronizationEngine")]
