using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>What the support menu and the custom buttons may run.</summary>
public class SupportRulesTests
{
    [Theory]
    [InlineData("OpenUrl", "https://example.test/help", null)]
    [InlineData("OpenUrl", "file:///C:/Windows/notepad.exe", "is not a web address")]
    [InlineData("OpenUrl", "example.test", "is not a web address")]
    [InlineData("RunExecutable", @"C:\Tools\app.exe", null)]
    [InlineData("RunExecutable", @"C:\Tools\app.bat", "is not an .exe file")]
    [InlineData("RunExecutable", @"C:\Tools\missing.exe", "Program not found")]
    [InlineData("OpenPdf", @" C:\Docs\rules.PDF ", null)]
    [InlineData("OpenPicture", @"C:\Pics\bay.PNG", null)]
    [InlineData("OpenPicture", @"C:\Pics\bay.svg", "is not a picture file")]
    [InlineData("PlayLocalVideo", @"C:\Videos\missing.mp4", "Video file not found")]
    [InlineData("openurl", "https://example.test", "Unknown action type")]
    [InlineData("OpenUrl", "  ", "No target configured")]
    public void CustomAction_Reject(string action, string target, string? reason)
    {
        bool Exists(string p) => !p.Contains("missing");
        var got = CustomActionPolicy.Reject(action, target, Exists);
        if (reason is null) Assert.Null(got);
        else Assert.Contains(reason, got);
    }
}
