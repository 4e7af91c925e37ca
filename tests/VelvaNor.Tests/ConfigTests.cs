using System.Text.Json.Nodes;
using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

public class ConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("velvanor-config-").FullName;
    private string ConfigPath => Path.Combine(_dir, "config.json");

    public void Dispose() => Directory.Delete(_dir, true);

    private (int? Code, string Out, string Err) Cli(params string[] args)
    {
        var o = new StringWriter();
        var e = new StringWriter();
        int? code = ConfigCli.TryRun(args, ConfigPath, o, e);
        return (code, o.ToString().Trim(), e.ToString());
    }

    private void WritePlain(string json) => File.WriteAllText(ConfigPath, json);

    [Fact]
    public void ConfigGet_PrintsPlainKeys_RedactsSecrets_RefusesUnknownKeys()
    {
        WritePlain("""{"operatingMode":"ReservationCalendar","uneekorCdpPort":9333,"adminPassword":"s3cret"}""");

        Assert.Equal((0, "ReservationCalendar"), (Cli("--config-get", "operatingMode").Code, Cli("--config-get", "operatingMode").Out));
        Assert.Equal("9333", Cli("--config-get", "UneekorCdpPort").Out);
        Assert.Equal(ConfigProtection.RedactedValue, Cli("--config-get", "adminPassword").Out);
        Assert.Equal(ConfigCli.Usage, Cli("--config-get", "noSuchKey").Code);
        Assert.Equal(ConfigCli.Usage, Cli("--config-get").Code);
        Assert.Null(Cli("--something-else").Code);
    }

    [Fact]
    public void ConfigDump_PrintsTheDocumentWithSecretsRedacted()
    {
        WritePlain("""{"myBayTitleName":"Bay 2","unlockCode":"1234","googleClientSecret":""}""");

        var (code, output, _) = Cli("--config-dump");

        Assert.Equal(0, code);
        var doc = JsonNode.Parse(output)!.AsObject();
        Assert.Equal("Bay 2", (string?)doc["myBayTitleName"]);
        Assert.Equal(ConfigProtection.RedactedValue, (string?)doc["unlockCode"]);
        Assert.Equal("", (string?)doc["googleClientSecret"]);
    }

    [Fact]
    public void ConfigMigrate_EncryptsAPlainFile_AndItStillReadsBack()
    {
        WritePlain("""{"myBayTitleName":"Bay 7","unlockCode":"4321"}""");

        var (code, _, _) = Cli("--config-migrate");

        Assert.Equal(0, code);
        Assert.True(ConfigProtection.FileLooksEncrypted(ConfigPath));
        Assert.DoesNotContain("Bay 7", File.ReadAllText(ConfigPath));
        Assert.Equal("Bay 7", Cli("--config-get", "myBayTitleName").Out);
        // The load hashed the plain unlock code on the way.
        var cfg = AppConfig.LoadFrom(ConfigPath);
        Assert.True(Credentials.Verify(cfg.UnlockCode, "4321"));
        Assert.NotEqual("4321", cfg.UnlockCode);

        // A bay's first start: on the real path, with no config.lastgood and no marker yet, a
        // plain file is taken and encrypted too.
        using var real = new RealConfigFiles();
        File.WriteAllText(AppConfig.GetConfigFilePath(), """{"myBayTitleName":"Bay 7"}""");
        Assert.Equal(ConfigCli.Ok, ConfigCli.TryRun(new[] { "--config-migrate" }, TextWriter.Null, TextWriter.Null));
        Assert.True(ConfigProtection.FileLooksEncrypted(AppConfig.GetConfigFilePath()));
        Assert.Equal("Bay 7", AppConfig.Load().MyBayTitleName);
    }

    [Fact]
    public void PlainFile_WrittenOverTheEncryptedSettings_IsRefused_AndLeftAsItIs()
    {
        using var real = new RealConfigFiles();
        AppConfig.Load().Save("test");
        const string plain = """{"isActivated": true}""";
        File.WriteAllText(AppConfig.GetConfigFilePath(), plain);

        var cfg = AppConfig.Load();

        Assert.True(cfg.IsUnreadableFallback);
        Assert.False(cfg.IsActivated);
        Assert.Equal(plain, File.ReadAllText(AppConfig.GetConfigFilePath()));
        Assert.Contains(ActivityLog.ReadRecent(20), e => e.EventType == "config.plaintext_refused");
    }

    [Fact]
    public void ConfigMigrate_UnreadableFile_ExitsUnreadable()
    {
        WritePlain("""{"format":"velvanor-enc-1","data":"bm90IGVuY3J5cHRlZA=="}""");

        Assert.Equal(ConfigCli.Unreadable, Cli("--config-migrate").Code);
        Assert.Equal(ConfigCli.Unreadable, Cli("--config-dump").Code);
    }

    [Fact]
    public void Save_ThenLoad_KeepsTheSettings_EncryptedWithALastGoodCopy()
    {
        var cfg = AppConfig.LoadFrom(ConfigPath);
        Assert.False(cfg.IsUnreadableFallback);
        cfg.OperatingMode = "ReservationCalendar";
        cfg.CrossBayCalendarIds = new() { "bay1@example.test", "bay2@example.test" };
        cfg.PinAuthLockout = new AuthLockoutState();
        cfg.SplashTextBoxOpacity = 0.5;
        cfg.Save("test");

        var back = AppConfig.LoadFrom(ConfigPath);

        Assert.Equal("ReservationCalendar", back.OperatingMode);
        Assert.Equal(cfg.CrossBayCalendarIds, back.CrossBayCalendarIds);
        Assert.NotNull(back.PinAuthLockout);
        Assert.Equal(0.5, back.SplashTextBoxOpacity);
        Assert.True(ConfigProtection.FileLooksEncrypted(ConfigPath));
        Assert.True(File.Exists(Path.Combine(_dir, "config.lastgood")));
    }

    [Fact]
    public void UnreadableFile_GivesAFallback_ThatIsNeverSavedOverIt()
    {
        const string garbage = "{ this is not json";
        WritePlain(garbage);

        var cfg = AppConfig.LoadFrom(ConfigPath);

        Assert.True(cfg.IsUnreadableFallback);
        Assert.Throws<InvalidOperationException>(() => cfg.Save("test"));
        Assert.Equal(garbage, File.ReadAllText(ConfigPath));
        Assert.Contains(ActivityLog.ReadRecent(20), e => e.EventType == "config.unreadable");
    }
}
