/*
 * Names each kind of server-communication failure: image and event uploads, presigned URLs, device
 * identity and approval, adding and removing devices, and fetching account and E2EE settings.
 */
namespace Torderio.App.Backend;

public enum ServerCommErrorKind
{
    InvalidImageData,
    UploadFailed,
    FailedToGetPresignedUrls,
    MissingDeviceUuid,
    MissingCognitoIdentityId,
    MissingAccountEmail,
    EventUploadFailed,
    FailedToSendTamperEvent,
    FailedToCheckDeviceApproval,
    FailedToRemoveDevice,
    FailedToAddDevice,
    FailedToGetAccountSettings,
    FailedToGetE2EESettings,
    InvalidAccountSettingsFromServer,
    DeviceAddRequestRejected,
    DeviceAddRequestStillPending
}
