/*
 * Produces the version strings shown to the operator from one constant, which feeds the number
 * text, which in turn feeds both the "Version" text and the window-title label.
 */
namespace PhotoSafe.App;

// The version stamp, in one place.
//
// The version is 1. BuildNumber is the build number. It goes up by 1 EVERY
// TIME a new build is made - there are no 'half builds'. Simple, counts
// chronologically, and is proof a given copy is current.
//
// The display is zero-padded to two digits, e.g. 1.03, 1.04, 1.20.
//
// WORKFLOW NOTE: BuildNumber is a hand-maintained constant, so each rebuild
// MUST bump it by 1 - otherwise the stamp lies about what a copy is.
public static class BuildInfo
{
    public const int BuildNumber = 9;             // bump on EVERY rebuild

    /// <summary>The version number alone, e.g. "1.03" - for About boxes, logs.
    ///          Builds are zero-padded to two digits.</summary>
    public static string Number => $"1.{BuildNumber:00}";

    /// <summary>The running copy's version, e.g. "Version 1.03".</summary>
    public static string VersionText => $"Version {Number}";

    /// <summary>A one-line label for window titles, logs, About boxes.</summary>
    public static string Label => $"PhotoSafe {Number}";
}
