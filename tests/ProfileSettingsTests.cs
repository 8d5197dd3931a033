/*
 * Checks the values ProfileSettings reports after object initialization. Choosing File without an
 * existing file falls back to None and leaves IsSet false, and None turns AddProfile on even when
 * false was given.
 */
using WinPrinterOutput;

namespace Tests;

public class ProfileSettingsTests
{
    [Fact]
    public void FileChoiceNeedsAnExistingFileAndNoneForcesAddProfile()
    {
        var empty = new ProfileSettings { UseIccProfile = ProfileOption.File, IccProfileUri = "", AddProfile = false };
        Assert.Equal(ProfileOption.None, empty.UseIccProfile);
        Assert.False(empty.IsSet);
        Assert.True(empty.AddProfile);

        var missing = new ProfileSettings { UseIccProfile = ProfileOption.File, IccProfileUri = "no-such-profile.icc" };
        Assert.Equal(ProfileOption.None, missing.UseIccProfile);
        Assert.False(missing.IsSet);

        var none = new ProfileSettings { UseIccProfile = ProfileOption.None, AddProfile = false };
        Assert.True(none.AddProfile);

        // sRgb counts as set and keeps AddProfile false, unlike None.
        var sRgb = new ProfileSettings { UseIccProfile = ProfileOption.sRgb, AddProfile = false };
        Assert.Equal(ProfileOption.sRgb, sRgb.UseIccProfile);
        Assert.True(sRgb.IsSet);
        Assert.False(sRgb.AddProfile);

        // GetTempFileName creates an empty file, so the path exists and File is kept; finally
        // removes it even when an assertion fails.
        var path = Path.GetTempFileName();
        try
        {
            var file = new ProfileSettings { UseIccProfile = ProfileOption.File, IccProfileUri = path, AddProfile = true };
            Assert.Equal(ProfileOption.File, file.UseIccProfile);
            Assert.True(file.IsSet);
            Assert.True(file.AddProfile);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
