/*
 * Holds sign-in state. Only ClientId is serialized with the settings, while Secret, DeviceId and
 * SignedIn are JsonIgnore and go through DeviceStorageHelper instead. Secret is encrypted with
 * DeviceId as the password, so the stored DeviceId must stay the same for a saved secret to
 * decrypt.
 */
using Newtonsoft.Json;
using System;
using System.Security.Cryptography;

namespace BriraRex.Analyzer.Service.Shared.Settings;

public class AuthenticationSettings
{
    public string ClientId { get; set; }

    [JsonIgnore]
    public string Secret 
    { 
        get
        {
            // A blank stored value is returned unchanged, without being decrypted.
            var value = DeviceStorageHelper.GetValue("ClientKey", null);
            if (string.IsNullOrWhiteSpace(value))
                return value;
            else
                return CryptoManager.DecryptWithPassword(value, DeviceId);
        }
        set
        {
            // Blank input is ignored, so the stored secret cannot be cleared through this
            // property.
            if (string.IsNullOrWhiteSpace(value))
                return;

            value = CryptoManager.EncryptWithPassword(value, DeviceId);
            DeviceStorageHelper.SetValue("ClientKey", value);
        }
    }

    private string deviceId = null;

    [JsonIgnore]
    public string DeviceId
    {
        get
        {
            // After the first read, the value comes from the cached field.
            if (!string.IsNullOrWhiteSpace(deviceId))
                return deviceId;

            // The factory passed here produces an upper-case GUID for use when no DeviceID is
            // stored.
            return deviceId = DeviceStorageHelper.GetValue("DeviceID", () => Guid.NewGuid().ToString().ToUpper());
        }
        internal set
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            deviceId = DeviceStorageHelper.SetValue("DeviceID", value);
        }
    }

    private bool? signedIn = null;
    [JsonIgnore]
    public bool SignedIn {
        get
        {
            if (signedIn != null)
                return signedIn.Value;

            // Anything other than the exact bool.TrueString text reads as false, and the result is
            // cached.
            signedIn = DeviceStorageHelper.GetValue(nameof(SignedIn), () => bool.FalseString) == bool.TrueString;
            return signedIn.Value;
        }
        set
        {
            // The cache takes whatever SetValue returns, not the assigned value directly.
            signedIn = DeviceStorageHelper.SetValue(nameof(SignedIn), value.ToString()) == bool.TrueString;
        }
    }
}
