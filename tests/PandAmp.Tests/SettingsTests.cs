/*
 * Checks that a MainViewModel writes its fields to settings.json in the test's temporary folder
 * when disposed, and that a new one reads them back when built. The password is written only while
 * RememberMe is on. A missing or unreadable file leaves every field at its default.
 */
using PandAmp.ViewModels;
using Xunit;

namespace PandAmp.Tests;

public class SettingsTests
{
    [Fact]
    public void Fields_set_on_a_disposed_view_model_come_back_in_a_new_one()
    {
        using var env = new TestEnvironment();
        // Disposing at the end of the block writes the settings.
        using (var vm = new MainViewModel())
        {
            vm.Email = "someone@example.com";
            vm.Password = "secret";
            vm.RememberMe = true;
            vm.Volume = 0.3;
            vm.Balance = -0.5;
        }

        using var restored = new MainViewModel();
        Assert.Equal("someone@example.com", restored.Email);
        Assert.Equal("secret", restored.Password);
        Assert.Equal(0.3, restored.Volume);
        Assert.Equal(-0.5, restored.Balance);
        // The player takes the volume as a float, so 0.3 is compared after the same cast.
        Assert.Equal((float)0.3, restored.Player.Volume);
    }

    [Fact]
    public void The_password_is_not_kept_when_remember_me_is_off()
    {
        using var env = new TestEnvironment();
        using (var vm = new MainViewModel())
        {
            vm.Email = "someone@example.com";
            vm.Password = "secret";
            vm.RememberMe = true;
        }
        // This view model loads the saved password; turning RememberMe off before it is disposed
        // rewrites the file without it.
        using (var vm = new MainViewModel())
            vm.RememberMe = false;

        using var restored = new MainViewModel();
        Assert.Equal("someone@example.com", restored.Email);
        Assert.Equal(string.Empty, restored.Password);
        // The raw file is checked too, so the password is gone from disk and not only from the
        // view model.
        Assert.DoesNotContain("secret", File.ReadAllText(env.SettingsFile));
    }

    [Fact]
    public void A_missing_or_broken_settings_file_gives_the_defaults()
    {
        using var env = new TestEnvironment();
        // null writes no file, so the first round reads an empty folder; the second writes text
        // that is not valid JSON.
        foreach (var content in new[] { null, "{ not json" })
        {
            if (content != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(env.SettingsFile)!);
                File.WriteAllText(env.SettingsFile, content);
            }

            using var vm = new MainViewModel();
            // The defaults: volume 0.75, balance 0 and empty credentials.
            Assert.Equal(0.75, vm.Volume);
            Assert.Equal(0, vm.Balance);
            Assert.Equal(string.Empty, vm.Email);
            Assert.Equal(string.Empty, vm.Password);
            // Disposing writes a good file, which the second round overwrites with a broken one.
        }
    }
}
