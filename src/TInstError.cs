/*
 * Names two Windows Installer exit codes: user exit and package rejected.
 */
namespace ObroVik.IE.Bootstrapper
{
    public enum TInstError
    {
        ERROR_INSTALL_USEREXIT = 1602,
        ERROR_INSTALL_PACKAGE_REJECTED = 1625
    }
}
