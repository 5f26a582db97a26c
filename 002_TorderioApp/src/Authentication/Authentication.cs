/*
 * Enumerates the stages of authentication and the two outcomes of refreshing account data.
 */
namespace Torderio.App.Authentication;

public enum AuthState
{
    Initialization,
    Register,
    AwaitingVerification,
    PermissionSetup,
    Session
}

public enum AccountRefreshOutcome
{
    Applied,
    DeviceRemoved,
}
