using System.Security.Cryptography;
using System.Text.Json;

namespace CourseDocuments;

// Compiled into both programs: the installer's DeviceIdentity copy opens its key the same way.
partial class DeviceIdentity
{
  /// <summary>
  /// Opens the key named by the protected reference the constructor writes. Only this reader's key
  /// names in the two providers it creates keys in are accepted; any failure is a DeviceIdentityException.
  /// </summary>
  static CngKey Open(string file){
    try{
      var reference=JsonSerializer.Deserialize<Reference>(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser))??throw new InvalidDataException();
      if(reference.Provider is not ("Microsoft Platform Crypto Provider" or "Microsoft Software Key Storage Provider")||reference.Name?.StartsWith("ZenraliaReader.Device.",StringComparison.Ordinal)!=true)throw new InvalidDataException();
      return CngKey.Open(reference.Name,new CngProvider(reference.Provider));
    }catch(Exception error)when(error is IOException or UnauthorizedAccessException or CryptographicException or JsonException or InvalidDataException){
      throw new DeviceIdentityException("本机设备凭证无法读取，请联系管理员恢复设备凭证；学习记录仍保留在本机。",error);
    }
  }
}
