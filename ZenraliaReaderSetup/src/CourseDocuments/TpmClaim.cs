using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
namespace CourseDocuments;
internal static class TpmClaim{
 internal const string Root="870C7A35CEAB3D59979F2C6A524042D404CB71518004350925FB2CED79A999DA";
 struct Buffer{public int Size;public int Type;public nint Data;}
 struct Descriptor{public int Version;public int Count;public nint Buffers;}
 [DllImport("ncrypt.dll")]static extern int NCryptCreateClaim(SafeNCryptKeyHandle subject,SafeNCryptKeyHandle authority,int type,ref Descriptor parameters,byte[]? output,int size,out int written,int flags);
 internal static bool CertificateCandidate(X509Certificate2 cert,DateTime? now=null)=>cert.NotBefore.ToUniversalTime()<=(now??DateTime.UtcNow)&&cert.NotAfter.ToUniversalTime()>(now??DateTime.UtcNow)&&cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(e=>e.EnhancedKeyUsages.Cast<Oid>().Any(o=>o.Value=="2.23.133.8.3"));
 internal static string[]? CertificateChain(X509Certificate2 cert){
  using var strict=new X509Chain();
  strict.ChainPolicy.RevocationMode=X509RevocationMode.NoCheck;strict.ChainPolicy.DisableCertificateDownloads=true;strict.Build(cert);
  if(strict.ChainElements.Count<2)return null;
  var chainRoot=strict.ChainElements[^1].Certificate;
  if(Convert.ToHexString(SHA256.HashData(chainRoot.RawData))!=Root)return null;
  strict.ChainPolicy.TrustMode=X509ChainTrustMode.CustomRootTrust;strict.ChainPolicy.CustomTrustStore.Add(chainRoot);if(!strict.Build(cert))return null;
  return strict.ChainElements.Cast<X509ChainElement>().Select(e=>Convert.ToBase64String(e.Certificate.RawData)).ToArray();
 }
 public static byte[] Create(CngKey subject,CngKey authority,byte[] nonce){
  var rawNonce=Marshal.AllocHGlobal(nonce.Length);var rawBuffer=Marshal.AllocHGlobal(Marshal.SizeOf<Buffer>());
  try{Marshal.Copy(nonce,0,rawNonce,nonce.Length);Marshal.StructureToPtr(new Buffer{Size=nonce.Length,Type=49,Data=rawNonce},rawBuffer,false);var descriptor=new Descriptor{Count=1,Buffers=rawBuffer};
   int result=NCryptCreateClaim(subject.Handle,authority.Handle,258,ref descriptor,null,0,out int size,0);
   if((result!=0&&result!=unchecked((int)0x80090028))||size<24||size>16384)throw new CryptographicException(result);var output=new byte[size];result=NCryptCreateClaim(subject.Handle,authority.Handle,258,ref descriptor,output,output.Length,out int written,0);if(result!=0||written!=size)throw new CryptographicException(result);return output;
  }finally{Marshal.FreeHGlobal(rawBuffer);Marshal.FreeHGlobal(rawNonce);}
 }
}
