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
    private static AppConfig Menu(string mode) => new()
    {
        SessionLaunchMode = mode,
        SupportMenuItems =
        {
            new() { Label = "Restart GSPro", Action = "restartgspro" },
            new() { Label = "Restart VIEW", Action = "RestartUneekorView" },
            new() { Label = "", Action = "ShowHelp" },
            new() { Label = "Open a shell", Action = @"C:\Windows\cmd.exe" },
            new() { Label = "Help", Action = "ShowHelp" },
        },
    };

    [Theory]
    [InlineData("Uneekor3rdParty", "restartgspro,RestartUneekorView,ShowHelp")]
    [InlineData("GsProOnly", "restartgspro,ShowHelp")]
    [InlineData("vtrack", "restartgspro,ShowHelp")]
    [InlineData("None", "ShowHelp")]
    [InlineData("Unknown", "ShowHelp")]
    public void UsableItems_FollowTheLaunchMode(string mode, string expected)
        => Assert.Equal(expected, string.Join(",", SupportActionCatalog.UsableItems(Menu(mode)).Select(i => i.Action)));

    [Fact]
    public void EffectiveItems_FallsBackToContactSupportOnlyWhenNothingIsUsable()
    {
        var cfg = new AppConfig { SessionLaunchMode = "GsProOnly", SupportMenuItems = { new() { Label = "Restart VIEW", Action = "RestartUneekorView" } } };
        var fallback = Assert.Single(SupportActionCatalog.EffectiveItems(cfg));
        Assert.Equal(("Contact Support", "ShowHelp"), (fallback.Label, fallback.Action));

        Assert.Equal(3, SupportActionCatalog.EffectiveItems(Menu("Uneekor3rdParty")).Count);
        Assert.Equal("RestartGsPro", SupportActionCatalog.Normalize("restartGSPRO"));
        Assert.Equal("", SupportActionCatalog.Normalize(" RestartGsPro"));
        Assert.Equal("", SupportActionCatalog.Normalize(null!));
    }

    [Fact]
    public void ColourContrast_WcagRatio()
    {
        Assert.Equal(21, ColourContrast.Ratio("#FFFFFF", "#000"), 6);
        Assert.Equal(ColourContrast.Ratio("#146C43", "#F4F7F5"), ColourContrast.Ratio("#F4F7F5", "#146C43"));
        Assert.Equal(1, ColourContrast.Ratio("#80FF0000", "#F00"), 6);
        Assert.Equal((0xAA, 0xBB, 0xCC), ColourContrast.ParseRgb(" #ABC "));
        Assert.Throws<FormatException>(() => ColourContrast.ParseRgb("#12345"));
    }
}
