/*
 * Checks that ApplyUpdate refuses the running executable even with its correct hash, because it
 * lies outside the updates folder.
 */
using IPAM.Desktop;

public class InstallerTests
{
    [Fact]
    public void ApplyUpdateRefusesAFileOutsideTheUpdatesFolder()
    {
        var error = Assert.Throws<InvalidOperationException>(() => DesktopInstaller.ApplyUpdate(0, DesktopInstaller.Hash(Application.ExecutablePath)));
        Assert.Equal("Update location or checksum is invalid.", error.Message);
    }
}
