/*
 * Keeps the device's cloud credentials in device.dpapi as JSON, encrypted with Windows DPAPI for
 * the current user with a fixed entropy. Load and Save turn a non-Windows platform and every
 * storage, crypto or format error into CREDENTIAL_STORAGE.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Calrobex;

sealed class DpapiDeviceVault:IDeviceVault
{
    static readonly byte[] Entropy=Encoding.UTF8.GetBytes(DesktopProduct.CredentialEntropy);
    readonly string path;
    public DpapiDeviceVault(string directory){DesktopFiles.Initialize(directory);path=Path.Combine(directory,"device.dpapi");}
    public CloudVault Load()
    {
        if(!OperatingSystem.IsWindows())throw new CloudFailure("CREDENTIAL_STORAGE");
        try
        {
            // With no file yet, Load returns an empty vault instead of an error.
            if(!File.Exists(path))return new CloudVault(null,null,null,null);
            using var file=DesktopFiles.Open(path,32768,false,false);
            using var memory=new MemoryStream();file.CopyTo(memory);
            // Data protected under another Windows user fails to decrypt and surfaces as
            // CREDENTIAL_STORAGE.
            return CloudJson.Decode<CloudVault>(ProtectedData.Unprotect(memory.ToArray(),Entropy,DataProtectionScope.CurrentUser));
        }
        catch(Exception e)when(e is IOException or UnauthorizedAccessException or CryptographicException or JsonException or CloudFailure){throw new CloudFailure("CREDENTIAL_STORAGE");}
    }
    public void Save(CloudVault vault)
    {
        if(!OperatingSystem.IsWindows())throw new CloudFailure("CREDENTIAL_STORAGE");
        try{DesktopFiles.Write(path,ProtectedData.Protect(CloudJson.Encode(vault),Entropy,DataProtectionScope.CurrentUser),false);}
        catch(Exception e)when(e is IOException or UnauthorizedAccessException or CryptographicException or Win32Exception or CloudFailure){throw new CloudFailure("CREDENTIAL_STORAGE");}
    }
}
