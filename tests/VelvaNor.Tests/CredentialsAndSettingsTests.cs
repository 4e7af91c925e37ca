using System.Text.Json.Nodes;
using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>Credentials, lockouts, the save audit, settings profiles, looks, the setup checklist, help and fonts.</summary>
public class CredentialsAndSettingsTests
{
    [Fact]
    public void Credentials_HashVerifyAndMigrate_KeepTheDefaultsRecognisable()
    {
        var h = Credentials.Hash("s3cret");
        Assert.True(Credentials.IsHashed(h));
        Assert.NotEqual(h, Credentials.Hash("s3cret"));
        Assert.True(Credentials.Verify(h, "s3cret"));
        Assert.False(Credentials.Verify(h, "s3creT"));
        Assert.True(Credentials.Verify("legacy", "legacy"));
        Assert.False(Credentials.Verify("", ""));
        Assert.False(Credentials.Verify("pbkdf2-sha256$100$not base64$x", "s3cret"));

        var cfg = new AppConfig();
        Assert.True(Credentials.MigratePlaintext(cfg));
        Assert.False(Credentials.MigratePlaintext(cfg));
        Assert.True(Credentials.IsHashed(cfg.AdminPassword) && Credentials.IsHashed(cfg.UnlockCode));
        Assert.True(Credentials.IsDefaultAdminPassword(cfg.AdminPassword));
        Assert.True(Credentials.IsDefaultUnlockCode(cfg.UnlockCode));
    }

    [Theory]
    [InlineData("", "", "Type a new admin password.")]
    [InlineData("ADMIN123", "ADMIN123", "Choose something other than the default \"admin123\".")]
    [InlineData("abc", "abc", "Use at least 6 characters.")]
    [InlineData("secret1", "secret1 ", "The two passwords do not match.")]
    [InlineData("secret1", "secret1", null)]
    public void FirstRun_CheckNewAdminPassword(string password, string confirm, string? expected)
        => Assert.Equal(expected, FirstRunCredentials.CheckNewAdminPassword(password, confirm));

    [Fact]
    public void FirstRun_DefaultsMustChange_PinOnlyOnAStaffUnlockBay()
    {
        var cfg = new AppConfig();
        Assert.True(FirstRunCredentials.AdminChangeRequired(cfg) && FirstRunCredentials.PinChangeRequired(cfg));
        cfg.OperatingMode = "ReservationCalendar";
        Assert.False(FirstRunCredentials.PinChangeRequired(cfg));
        cfg.OperatingMode = "Session";

        Assert.Null(FirstRunCredentials.CheckNewPin(" 5678 "));
        Assert.NotNull(FirstRunCredentials.CheckNewPin("1234"));
        Assert.NotNull(FirstRunCredentials.CheckNewPin("12a4"));
        FirstRunCredentials.Apply(cfg, "secret1", " 5678 ");

        Assert.False(FirstRunCredentials.ChangeRequired(cfg));
        Assert.True(Credentials.Verify(cfg.UnlockCode, "5678"));
    }

    [Theory]
    [InlineData(1, 30)]
    [InlineData(2, 60)]
    [InlineData(5, 480)]
    [InlineData(6, 900)]
    [InlineData(40, 900)]
    public void LockoutFor_DoublesUpTo15Minutes(int lockout, int seconds)
        => Assert.Equal(TimeSpan.FromSeconds(seconds), AuthLockoutPolicy.LockoutFor(lockout));

    [Fact]
    public void LockoutStore_FiveFailuresLock_LongerEachTime_KeptInTheConfig()
    {
        var cfg = new AppConfig();
        var now = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        int saves = 0;
        var logs = new List<string>();
        var store = new AuthLockoutStore(() => cfg, _ => saves++, () => now, (t, _, _) => logs.Add(t));

        for (int i = 0; i < 4; i++) Assert.Null(store.RecordFailure(AuthChannel.Pin, "test").LockedFor);
        Assert.Equal(new AuthFailureOutcome(TimeSpan.FromSeconds(30), 5), store.RecordFailure(AuthChannel.Pin, "test"));
        Assert.Equal(TimeSpan.FromSeconds(30), store.Remaining(AuthChannel.Pin));
        Assert.Equal(TimeSpan.Zero, store.Remaining(AuthChannel.AdminPassword));

        // A wrong entry while paused does not extend the pause.
        now = now.AddSeconds(10);
        Assert.Null(store.RecordFailure(AuthChannel.Pin, "test").LockedFor);
        Assert.Equal(TimeSpan.FromSeconds(20), store.Remaining(AuthChannel.Pin));

        now = now.AddSeconds(20);
        TimeSpan? second = null;
        for (int i = 0; i < 5; i++) second = store.RecordFailure(AuthChannel.Pin, "test").LockedFor;
        Assert.Equal(TimeSpan.FromMinutes(1), second);
        Assert.Equal(2, cfg.PinAuthLockout!.Lockouts);
        Assert.Equal(11, saves);
        Assert.Contains("auth.lockout", logs);

        // A new process reads the pause back from the config; a correct entry clears it.
        var again = new AuthLockoutStore(() => cfg, _ => { }, () => now, (_, _, _) => { });
        Assert.Equal(TimeSpan.FromMinutes(1), again.Remaining(AuthChannel.Pin));
        again.RecordSuccess(AuthChannel.Pin);
        Assert.True(cfg.PinAuthLockout!.IsClear);
    }

    [Fact]
    public void LockoutStore_UnsavedCountStaysInMemory_AndQuietDayForgets()
    {
        var now = new DateTime(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        var logs = new List<string>();
        // Every load reads the file afresh, and no save ever reaches it.
        var store = new AuthLockoutStore(() => new AppConfig(), _ => throw new IOException("disk full"), () => now, (t, _, _) => logs.Add(t));

        for (int i = 0; i < 5; i++) store.RecordFailure(AuthChannel.AdminPassword, "test");

        Assert.Contains("auth.save_failed", logs);
        Assert.Equal(TimeSpan.FromSeconds(30), store.Remaining(AuthChannel.AdminPassword));

        var s = new AuthLockoutState();
        for (int i = 0; i < 4; i++) AuthLockoutPolicy.RecordFailure(s, now);
        Assert.Null(AuthLockoutPolicy.RecordFailure(s, now.AddDays(1).AddSeconds(1)));
        Assert.Equal(1, s.Failures);
        Assert.Equal("1 minute 2 seconds", AuthLockoutPolicy.Describe(TimeSpan.FromSeconds(61.2)));
    }

    [Fact]
    public void SaveAudit_NamesWhatMoved_IgnoresSyncBookkeeping()
    {
        var changed = ConfigSaveAudit.ChangedFields(
            """{"a":1,"calendarLastSyncIso":"x","gone":true,"nested":{"x":1}}""",
            """{"a":1,"calendarLastSyncIso":"y","nested":{"x":2},"adminPassword":"h"}""");
        Assert.Equal(new[] { "adminPassword", "calendarLastSyncIso", "gone", "nested" }, changed);
        Assert.False(ConfigSaveAudit.IsWorthLogging(new[] { "calendarLastSyncIso", "calendarLastOkSyncIso" }));
        Assert.True(ConfigSaveAudit.IsWorthLogging(ConfigSaveAudit.ChangedFields(null, "not json")));
        Assert.Equal(new[] { "(no readable previous file)" }, ConfigSaveAudit.ChangedFields("[]", "{}"));

        var names = new[] { "adminPassword", "calendarLastSyncIso" }.Concat(Enumerable.Range(1, 13).Select(i => "k" + i)).ToList();
        var record = ConfigSaveAudit.Describe("Admin", "VelvaNor.Admin",
            """{"operatingMode":"Session","myBayCalendarId":"cal","maintenanceUntilIso":""}""", names);
        Assert.Contains("operatingMode=Session; myBayCalendarId=set; maintenanceUntilIso=empty;", record);
        Assert.EndsWith(",k11,+2 more]", record);
        Assert.Equal("Settings saved: admin password and 13 more.", ConfigSaveAudit.Friendly(record));
        Assert.Equal("Admin: SaveToolkitPath (AdminWindow.cs)", ConfigSaveAudit.FormatSource("Admin", "SaveToolkitPath", @"C:\src\AdminWindow.cs"));
    }

    [Fact]
    public void SettingsProfile_CarriesTheLook_LeavesSecretsLicenceAndCalendarsBehind()
    {
        var source = new AppConfig
        {
            ThemePrimaryColor = "#123456", SupportButtonEnabled = true, AdminPassword = Credentials.Hash("theirs"),
            LicenseKey = "THEIR-KEY", IsActivated = true, MyBayCalendarId = "their-cal", CrossBayCalendarIds = { "x" },
            GoogleClientSecret = "their-secret",
        };
        var json = SettingsProfile.Export(source, "1.0.0", "Bay 1");
        var settings = JsonNode.Parse(json)!["settings"]!.AsObject();
        Assert.Equal("#123456", (string?)settings["themePrimaryColor"]);
        Assert.All(SettingsProfile.ExcludedFields, f => Assert.False(settings.ContainsKey(f), f));

        var local = new AppConfig { LicenseKey = "OUR-KEY", MyBayCalendarId = "our-cal", UnlockCode = Credentials.Hash("5678") };
        // A hand-edited profile cannot smuggle machine keys in either; unknown keys are ignored.
        settings["licenseKey"] = "SMUGGLED";
        settings["unknownNewKey"] = 1;
        var merged = SettingsProfile.Apply(settings.Root.ToJsonString(), local);

        Assert.Equal("#123456", merged.ThemePrimaryColor);
        Assert.True(merged.SupportButtonEnabled);
        Assert.Equal(("OUR-KEY", false, "our-cal"), (merged.LicenseKey, merged.IsActivated, merged.MyBayCalendarId));
        Assert.Empty(merged.CrossBayCalendarIds);
        Assert.Equal("", merged.GoogleClientSecret);
        Assert.True(Credentials.Verify(merged.UnlockCode, "5678"));
        Assert.True(Credentials.IsDefaultAdminPassword(merged.AdminPassword));

        Assert.Throws<InvalidDataException>(() => SettingsProfile.Apply("""{"profileVersion":2,"settings":{}}""", local));
        Assert.Throws<InvalidDataException>(() => SettingsProfile.Apply("""{"profileVersion":1}""", local));
    }

    [Fact]
    public void LookPresets_ApplyThenMatch_UnknownKeyThrows()
    {
        var cfg = new AppConfig { IdleTitleColor = "#ABCDEF" };
        Assert.Null(LookPresets.Matching(cfg));
        LookPresets.ApplyTo(LookPresets.NightRange, cfg);
        Assert.Same(LookPresets.NightRange, LookPresets.Matching(cfg));
        Assert.Equal("", cfg.IdleTitleColor);

        Assert.Null(LookPresets.PropertyFor("ThemePrimaryColor"));
        Assert.Null(LookPresets.PropertyFor("uneekorCdpPort"));
        var bad = LookPresets.Clubhouse with { Values = new Dictionary<string, string> { ["noSuchColour"] = "#000000" } };
        Assert.Throws<InvalidOperationException>(() => LookPresets.ApplyTo(bad, cfg));
    }

    [Fact]
    public void SetupChecklist_StepsFollowTheMode_AndTickWhenDone()
    {
        var session = SetupChecklist.Compute(new AppConfig(), licenceActive: false, googleConnected: false);
        Assert.Equal(new[] { "licence", "mode", "program", "look", "password", "unlockCode" }, session.Select(s => s.Id));
        Assert.Equal(new[] { "program" }, session.Where(s => s.Done).Select(s => s.Id));

        var cfg = new AppConfig { OperatingMode = "ReservationCalendar", MyBayCalendarId = "cal", SessionLaunchMode = "None" };
        var steps = SetupChecklist.Compute(cfg, licenceActive: true, googleConnected: true);
        Assert.Equal(new[] { "licence", "mode", "google", "calendar", "simulator", "look", "password" }, steps.Select(s => s.Id));
        Assert.False(steps.Single(s => s.Id == "simulator").Done);

        cfg.SessionLaunchMode = "GsProOnly";
        cfg.AdminPassword = Credentials.Hash("secret1");
        LookPresets.ApplyTo(LookPresets.Championship, cfg);
        Assert.True(SetupChecklist.IsComplete(SetupChecklist.Compute(cfg, true, true)));
        cfg.GsProExePath = " ";
        Assert.False(SetupChecklist.IsComplete(SetupChecklist.Compute(cfg, true, true)));
    }

    [Fact]
    public void HelpCatalog_PagesAreAdminPages_SearchHidesPagesOfTheOtherMode()
    {
        Assert.All(HelpCatalog.All, e => Assert.NotNull(AdminPages.Find(e.PageTag)));
        Assert.Equal("home.calendarSync", HelpCatalog.Search("calendar sync")[0].Key);
        var pin = HelpCatalog.Search("calendar", reservationMode: false);
        Assert.NotEmpty(pin);
        Assert.All(pin, e => Assert.True(e.AppliesIn(false) && AdminPages.IsVisible(e.PageTag, false), e.Key));
        Assert.Empty(HelpCatalog.Search("  "));
        Assert.Equal("calendar.myBayCalendarId", HelpCatalog.ForConfigKey("myBayCalendarId")?.Key);
        Assert.Throws<KeyNotFoundException>(() => HelpCatalog.Get("no.such"));

        Assert.Equal("Dashboard", AdminPages.Resolve("Calendar", reservationMode: false));
        Assert.Equal("Calendar", AdminPages.Resolve("Calendar", reservationMode: true));
        Assert.Equal("Dashboard", AdminPages.Resolve("Buttons", reservationMode: true));
        Assert.Equal("Home", AdminPages.HeaderFor("nope"));
    }

    [Fact]
    public void ThemeFonts_ResolveAndAvailableFrom()
    {
        Assert.Equal("Inter", ThemeFonts.Resolve(null));
        Assert.Equal("Inter", ThemeFonts.Resolve(" segoe ui "));
        Assert.Equal("Roboto", ThemeFonts.Resolve(" Roboto "));

        var list = ThemeFonts.AvailableFrom(new[] { "Calibri", "Arial", "@SimSun", "arial ", "Segoe UI", "open sans", " " });
        Assert.Equal(ThemeFonts.Bundled.Concat(new[] { "Arial", "Calibri" }), list);
    }

    [Fact]
    public void GoogleOAuthClient_OperatorPairWinsOnlyWhenComplete()
    {
        var cfg = new AppConfig { GoogleClientId = " mine.apps " };
        Assert.Equal((GoogleOAuthClient.EmbeddedClientId, GoogleOAuthClient.EmbeddedClientSecret), GoogleOAuthClient.Resolve(cfg));
        Assert.False(GoogleOAuthClient.HasOperatorCredentials(cfg));
        cfg.GoogleClientSecret = " s ";
        Assert.Equal(("mine.apps", "s"), GoogleOAuthClient.Resolve(cfg));
    }
}
