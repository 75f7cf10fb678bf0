#pragma warning disable 1591
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
internal static class ThisAssembly {
    internal const string AssemblyVersion = "1.0.0.0";
    internal const string AssemblyFileVersion = "1.0.1754.63292";
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyInformationalVersion = "1.0.1754+f73c51c054";
    internal const string AssemblyTitle = "Renvinia.Quality2Go.Modules.Login";
    internal const string RootNamespace = "Renvinia.Quality2Go.Modules.Login";
    internal const string AssemblyName = "Renvinia.Quality2Go.Modules.Login";
    
    internal const string GitCommitId = "f73c51c0541e6165275655ba1ac97222f06ac980";
    internal readonly static System.DateTime GitCommitDate = new System.DateTime(638428148740000000L, System.DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = false;
}
