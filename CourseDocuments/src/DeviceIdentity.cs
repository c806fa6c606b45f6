/*
 * Gives the app a lasting per-user ECDSA P-256 signing key held in Windows CNG. It prefers the
 * platform crypto provider and falls back to the software provider. The constructor creates the
 * key or reuses one already recorded, stores the key's name and provider in a DPAPI-protected
 * reference file, and derives Id as the lowercase hex SHA-256 of the public key. Migration signs a
 * statement with an older exported key so the old and new ids can be linked. Protection uses
 * TpmClaim to bind the key to a platform certificate whose chain ends at a pinned root.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace CourseDocuments;

sealed partial class DeviceIdentity : IDisposable{
  readonly string legacyFile;
  readonly CngKey nativeKey;
  public ECDsa Key{get;}
  public string PublicKey{get;}
  public string Id{get;}
  public string Provider{get;}
  public DeviceIdentity(string? testingDirectory=null){
    var directory=testingDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CourseDocumentReader");
    Directory.CreateDirectory(directory);
    legacyFile=Path.Combine(directory,"device.dat");
    var nativeFile=Path.Combine(directory,"device-v2.dat");
    // An existing reference file wins. Otherwise a new key gets a random name, so two first runs
    // at once never ask for the same key name.
    if(File.Exists(nativeFile))nativeKey=Open(nativeFile);
    else{
      var keyName="ZenraliaReader.Device."+Guid.NewGuid().ToString("N");
      CngKey key;
      try{
        // Creation throws CryptographicException when the hardware-backed provider is unavailable,
        // and that exception triggers the software fallback.
        key=Create(keyName,"Microsoft Platform Crypto Provider");
      }catch(CryptographicException){
        key=Create(keyName,"Microsoft Software Key Storage Provider");
      }
      var reference=JsonSerializer.SerializeToUtf8Bytes(new Reference(keyName,key.Provider.Provider));
      // The reference is encrypted for the current Windows user only.
      var payload=ProtectedData.Protect(reference,null,DataProtectionScope.CurrentUser);
      // The reference is written to a uniquely named temporary file and then moved into place, so
      // the reference file never appears half-written.
      var temporary=nativeFile+"."+Guid.NewGuid().ToString("N");
      var ownsKey=true;
      try{
        File.WriteAllBytes(temporary,payload);
        try{
          File.Move(temporary,nativeFile);
          nativeKey=key;
        }catch(IOException)when(File.Exists(nativeFile)){
          ownsKey=false;
          key.Delete();key.Dispose();
          nativeKey=Open(nativeFile);
        }
      }catch{
        // ownsKey stops this handler from deleting the key a second time after the losing branch
        // already deleted it.
        if(ownsKey){key.Delete();key.Dispose();}
        throw;
      }finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    // Provider is "tpm" only for the platform crypto provider. Any other provider reports
    // "software-cng".
    Provider=nativeKey.Provider.Provider=="Microsoft Platform Crypto Provider"?"tpm":"software-cng";
    Key=new ECDsaCng(nativeKey);
    var spki=Key.ExportSubjectPublicKeyInfo();
    PublicKey=Convert.ToBase64String(spki);
    // The SHA-256 of the public key bytes is 32 bytes, which gives 64 lowercase hex characters.
    Id=Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
  }
  static CngKey Create(string name,string provider)=>CngKey.Create(CngAlgorithm.ECDsaP256,name,new(){
    Provider=new(provider),ExportPolicy=CngExportPolicies.None,KeyUsage=CngKeyUsages.Signing});
  /// <summary>
  /// Returns null when no legacy key file exists. Otherwise it returns the legacy id and a base64
  /// signature over one message that ties together the username, nonce, old id and new id.
  /// </summary>
  public object? Migration(string username,string nonce){
    if(!File.Exists(legacyFile))return null;
    var der=ProtectedData.Unprotect(File.ReadAllBytes(legacyFile),null,DataProtectionScope.CurrentUser);
    using var legacy=ECDsa.Create();
    try{legacy.ImportPkcs8PrivateKey(der,out _);}
    finally{CryptographicOperations.ZeroMemory(der);}
    var oldId=Convert.ToHexString(SHA256.HashData(legacy.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
    // The username is trimmed and lowercased, so " Alice " and "alice" produce the same message.
    var message="zenralia-device-migration:v1\n"+username.Trim().ToLowerInvariant()+"\n"+nonce+"\n"+oldId+"\n"+Id;
    // The IEEE P1363 format gives a fixed 64-byte r||s signature for P-256 instead of
    // variable-length DER.
    var signature=legacy.SignData(Encoding.UTF8.GetBytes(message),HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    return new{deviceId=oldId,signature=Convert.ToBase64String(signature)};
  }
  /// <summary>
  /// Software keys report only their provider. For hardware keys, the current-user store and then
  /// the local-machine personal store are searched, and the first certificate that passes the
  /// candidate, chain and provider checks signs a claim over the nonce, which is returned with its
  /// chain.
  /// </summary>
  public object? Protection(string nonce){
    if(Provider is not "tpm")return new{provider=Provider};
    foreach(var location in new[]{StoreLocation.CurrentUser,StoreLocation.LocalMachine}){
      try{
        using var store=new X509Store(StoreName.My,location);
        store.Open(OpenFlags.ReadOnly);
        foreach(var certificate in store.Certificates){
          // Each enumerated certificate is disposed at the end of its iteration, whether it is
          // used or skipped.
          using var owned=certificate;
          try{
            if(!certificate.HasPrivateKey||!TpmClaim.CertificateCandidate(certificate))continue;
            var chain=TpmClaim.CertificateChain(certificate);
            if(chain is null)continue;
            using var rsa=certificate.GetRSAPrivateKey();
            using var ecdsa=certificate.GetECDsaPrivateKey();
            var key=(rsa as RSACng)?.Key ?? (ecdsa as ECDsaCng)?.Key;
            if(key?.Provider.Provider is not "Microsoft Platform Crypto Provider")continue;
            // The nonce must be hex text. A malformed string throws FormatException, which the
            // filters below do not catch.
            var certificateClaim=TpmClaim.Create(nativeKey,key,Convert.FromHexString(nonce));
            return new{provider=Provider,binding=new{kind="pcp-web-authn-v1",token=Convert.ToBase64String(certificateClaim),chain}};
          }catch(Exception error)when(error is CryptographicException or System.Runtime.InteropServices.ExternalException or PlatformNotSupportedException){}
        }
      }catch(Exception error)when(error is CryptographicException or System.Runtime.InteropServices.ExternalException or PlatformNotSupportedException){}
    }
    // Reached when neither store held a usable certificate.
    return new{provider=Provider,error="AIK_CERT_UNAVAILABLE"};
  }
  public void Dispose(){Key.Dispose();nativeKey.Dispose();}
  sealed record Reference(string Name,string Provider);
}
static class TpmClaim{
  internal const string Root="870C7A35CEAB3D59979F2C6A524042D404CB71518004350925FB2CED79A999DA";
  [System.Runtime.InteropServices.DllImport("ncrypt.dll")]
  static extern int NCryptCreateClaim(Microsoft.Win32.SafeHandles.SafeNCryptKeyHandle subject,Microsoft.Win32.SafeHandles.SafeNCryptKeyHandle authority,int type,ref Descriptor parameters,byte[]? output,int size,out int written,int flags);
  /// <summary>
  /// A certificate qualifies only if the current time falls within its validity window, with
  /// NotAfter exclusive, and it carries an enhanced key usage with the listed OID.
  /// </summary>
  internal static bool CertificateCandidate(X509Certificate2 cert,DateTime? now=null){
    var current=now??DateTime.UtcNow;
    if(cert.NotBefore.ToUniversalTime()>current||cert.NotAfter.ToUniversalTime()<=current)return false;
    return cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(e=>e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(o=>o.Value=="2.23.133.8.3"));
  }
  /// <summary>
  /// Builds the chain twice. The first build finds the top certificate and compares its SHA-256
  /// with Root; the second trusts only that certificate. Returns null for a one-element chain, a
  /// different root or a failed build, and otherwise every element in base64 from leaf to root.
  /// </summary>
  internal static string[]? CertificateChain(X509Certificate2 cert){
    using var chain=new X509Chain();
    chain.ChainPolicy.RevocationMode=X509RevocationMode.NoCheck;
    chain.ChainPolicy.DisableCertificateDownloads=true;
    chain.Build(cert);
    if(chain.ChainElements.Count<2)return null;
    var top=chain.ChainElements[^1].Certificate;
    if(Convert.ToHexString(SHA256.HashData(top.RawData))!=Root)return null;
    chain.ChainPolicy.TrustMode=X509ChainTrustMode.CustomRootTrust;
    chain.ChainPolicy.CustomTrustStore.Add(top);
    if(!chain.Build(cert))return null;
    return chain.ChainElements.Cast<X509ChainElement>().Select(e=>Convert.ToBase64String(e.Certificate.RawData)).ToArray();
  }
  /// <summary>
  /// The nonce is copied into unmanaged memory and described by a single buffer in the descriptor.
  /// NCryptCreateClaim is then called twice: first with no output to learn the size, then to fill a
  /// buffer of exactly that size.
  /// </summary>
  public static byte[] Create(CngKey subject,CngKey authority,byte[] nonce){
    var nonceData=System.Runtime.InteropServices.Marshal.AllocHGlobal(nonce.Length);
    var buffer=System.Runtime.InteropServices.Marshal.AllocHGlobal(System.Runtime.InteropServices.Marshal.SizeOf<Buffer>());
    try{
      System.Runtime.InteropServices.Marshal.Copy(nonce,0,nonceData,nonce.Length);
      System.Runtime.InteropServices.Marshal.StructureToPtr(new Buffer{Size=nonce.Length,Type=49,Data=nonceData},buffer,false);
      var descriptor=new Descriptor{Count=1,Buffers=buffer};
      var sizing=NCryptCreateClaim(subject.Handle,authority.Handle,258,ref descriptor,null,0,out var size,0);
      // The sizing call must return 0 or the listed status, and the size must lie between 24 and
      // 16384 bytes. Anything else throws with the status code.
      if((sizing is not 0 and not unchecked((int)0x80090028))||size is<24 or >16384)throw new CryptographicException(sizing);
      var output=new byte[size];
      var result=NCryptCreateClaim(subject.Handle,authority.Handle,258,ref descriptor,output,output.Length,out var written,0);
      if(result is not 0||written!=size)throw new CryptographicException(result);
      return output;
    }finally{System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);System.Runtime.InteropServices.Marshal.FreeHGlobal(nonceData);}
  }
  /// <summary>
  /// These layouts are passed by reference to the native call. Version is left at 0.
  /// </summary>
  struct Descriptor{public int Version;public int Count;public nint Buffers;}
  struct Buffer{public int Size;public int Type;public nint Data;}
}
