/*
 * The dashboard's preferences file. The user's own file, if any, is put back afterwards.
 */
using MemoryForgeUltimate;
using Xunit;

namespace MemoryForgeUltimate.Tests;

public class ApplicationSettingsTests
{
    [Fact]
    public void SaveThenLoad_KeepsPreferencesAndAnUnreadableFileGivesDefaults()
    {
        byte[]? original = File.Exists(ApplicationSettings.PathName) ? File.ReadAllBytes(ApplicationSettings.PathName) : null;
        try
        {
            var saved = new MemoryForgePreferences { ResourcePetCharacter = "CyberFox", StartWithWindows = false, AlwaysStartAsAdministrator = true };
            ApplicationSettings.Save(saved);
            Assert.Equal(saved, ApplicationSettings.Load());

            File.WriteAllText(ApplicationSettings.PathName, "{ not json");
            Assert.Equal(new MemoryForgePreferences { ResourcePetCharacter = "PixelRobot", StartWithWindows = null, AlwaysStartAsAdministrator = false }, ApplicationSettings.Load());
        }
        finally
        {
            if (original is null) File.Delete(ApplicationSettings.PathName);
            else File.WriteAllBytes(ApplicationSettings.PathName, original);
        }
    }
}
