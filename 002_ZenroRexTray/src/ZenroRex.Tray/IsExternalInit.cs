namespace System.Runtime.CompilerServices;

/// <summary>.NET Framework lacks the marker type that records' init accessors need.</summary>
internal static class IsExternalInit;
