#pragma warning disable
using System;


/// <summary>
/// Provides programmatic access to the assembly's metadata.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.6.133.12845")]
internal static partial class ThisAssembly {
    
    /// <summary>
    /// The version of the assembly.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    
    /// <summary>
    /// The file version of the assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.1754.63292";
    
    /// <summary>
    /// The informational version of the assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.1754+f73c51c054";
    
    /// <summary>
    /// The build configuration of the assembly.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    
    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "Renvinia.Quality2Go.Modules.Profile";
    
    internal const string AssemblyName = "Renvinia.Quality2Go.Modules.Profile";
    
    internal const string GitCommitId = "f73c51c0541e6165275655ba1ac97222f06ac980";
    
    internal const bool IsPublicRelease = false;
    
    internal const bool IsPrerelease = false;
    
    internal static readonly global::System.DateTime GitCommitDate = new System.DateTime(638428148740000000L, global::System.DateTimeKind.Utc);
    
    internal const string RootNamespace = "Renvinia.Quality2Go.Modules.Profile";
}
