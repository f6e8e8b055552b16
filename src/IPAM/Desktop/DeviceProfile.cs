/*
 * Per-device settings: a random GUID Id, a Secret made of 32 random bytes in unpadded URL-safe
 * Base64 (43 characters), the last page and an optional login.
 */
using System.Security.Cryptography;

namespace IPAM.Desktop;
sealed class DeviceProfile
{
    public bool RequireLogin{get;set;}
    public string Id{get;set;}=Guid.NewGuid().ToString();
    public string Secret{get;set;}=Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_');
    public string LastPage{get;set;}="/dashboard";
    public string Login{get;set;}="";
    public string Password{get;set;}="";
}
