using System;
using System.IO;
using Drarovia.Scatter;
using Xunit;

/// <summary>
/// The settings that the Settings tab saves and the start loads. On Linux the roaming folder
/// follows XDG_CONFIG_HOME, pointed here at a folder of the test's own; elsewhere the user's own
/// settings file is kept and put back.
/// </summary>
public class ConfigurationTests : IDisposable
{
    private readonly string configHome = Path.Combine(Path.GetTempPath(), "scatter-config-" + Guid.NewGuid());
    private readonly byte[] userConfig;

    public ConfigurationTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        userConfig = File.Exists(PathConfig.ConfigFilePath) ? File.ReadAllBytes(PathConfig.ConfigFilePath) : null;
    }

    public void Dispose()
    {
        if (userConfig != null)
        {
            File.WriteAllBytes(PathConfig.ConfigFilePath, userConfig);
        }
        else
        {
            File.Delete(PathConfig.ConfigFilePath);
        }
        if (Directory.Exists(configHome))
        {
            Directory.Delete(configHome, true);
        }
    }

    [Fact]
    public void SavedSettingsLoadAgainAndAMissingOrUnreadableFileGivesTheDefaults()
    {
        var defaults = Configuration.Load();
        Assert.Equal(PathConfig.DefaultDirectoryPath, defaults.DataDirectoryPath);
        Assert.True(defaults.CaptureClipboard);

        defaults.Email = "me@example.com";
        defaults.KeyData = "key";
        defaults.MaxTrashAge = 60 * 60;
        defaults.CaptureClipboard = false;
        defaults.DataDirectoryPath = configHome;
        defaults.Save();

        var loaded = Configuration.Load();
        Assert.Equal("me@example.com", loaded.Email);
        Assert.Equal("key", loaded.KeyData);
        Assert.Equal(60 * 60, loaded.MaxTrashAge);
        Assert.Equal(defaults.MaxInboxAge, loaded.MaxInboxAge);
        Assert.False(loaded.CaptureClipboard);
        Assert.Equal(Path.Combine(configHome, ".temp"), loaded.TempDirectoryPath);

        File.WriteAllText(PathConfig.ConfigFilePath, "<Configuration><MaxTrashAge>soon");
        Assert.Null(Configuration.Load().Email);
    }
}
