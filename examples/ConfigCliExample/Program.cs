// The settings command line of the shared library, as the Locker runs it:
//   dotnet run --project examples/ConfigCliExample -- --config-get operatingMode
using VelvaNor.Common;

// A bay that has never saved its settings has no config.json yet: save the defaults once.
if (!File.Exists(AppConfig.GetConfigFilePath()))
    AppConfig.Load().Save("ConfigCliExample");

return ConfigCli.TryRun(args, Console.Out, Console.Error)
       ?? Fail("usage: --config-get <key> | --config-dump | --config-migrate");

static int Fail(string usage)
{
    Console.Error.WriteLine(usage);
    return ConfigCli.Usage;
}
