/*
 * Checks signed update evidence before an update is used. UpdateManifest.Parse verifies an ECDSA
 * P-256/SHA-256 signature over the exact manifest bytes, then requires a fixed line layout and
 * field ranges. Finally it re-encodes the parsed fields and demands a byte-for-byte match, so only
 * the canonical text is accepted. The resulting Digest is the hash of those bytes.
 * LauncherManifest ties a launcher executable to one such digest using the same signature check.
 * LauncherWitness holds private copies of launcher evidence and re-verifies them on demand.
 * ReleaseVersion enforces the single textual form of versions that both encoding and parsing rely
 * on.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;

namespace CynoRen.MemGuard {
/// <summary>
/// Carries a fixed bilingual message and keeps the triggering exception as its InnerException.
/// </summary>
internal sealed class UpdateContextUnavailableException : InvalidOperationException {
 internal UpdateContextUnavailableException(Exception cause):base("Контекст обновления требует сверки / Update context requires review",cause){}
}
internal static class UpdateTrust {
 // Official update authority: base64 CNG ECC public blob for ECDSA P-256.
 internal const string PublicKey="RUNTMSAAAABMIhD4QhKVgEGId728FMNzzrxrbPYkGcp+j5GWeKmaevgOwQ2oQxGVkLP77npEoPkS/VomMBXpy36V48/IXeuM";
 internal const string PublicBase="https://updates.example/";
 /// <summary>
 /// The Local\ prefix scopes this named kernel object to the current logon session.
 /// </summary>
 internal const string SingletonMutex="Local\\CynoRen.MemGuard.Single";
 /// <summary>
 /// Recomputed on each access from the per-user local application data folder.
 /// </summary>
 internal static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CynoRen","MemGuard"); } }
}
static class ReleaseVersion {
 // X.Y.Z or X.Y.Z.B with components up to 65535; canonical form always has four components.
 internal static bool TryNormalize(string text,out string canonical){
  // Requiring Build >= 0 rejects two-component versions such as "1.2"; each component is capped at
  // 65535.
  canonical=null; Version v; if(!Version.TryParse(text,out v)||v.Build<0||v.Major>65535||v.Minor>65535||v.Build>65535||v.Revision>65535) return false;
  // Round-tripping rejects non-canonical spellings. For example, "1.02.3" parses but prints as
  // "1.2.3", so it fails.
  int expected=v.Revision<0?3:4; if(v.ToString(expected)!=text) return false;
  canonical=new Version(v.Major,v.Minor,v.Build,v.Revision<0?0:v.Revision).ToString(4); return true;
 }
 internal static string Display(string canonical){ Version v=Version.Parse(canonical); return v.Revision<=0?v.ToString(3):v.ToString(4); }
 internal static string Normalize(string text){ string c; if(!TryNormalize(text,out c)) throw new InvalidDataException("Неканоническая версия / Invalid version"); return c; }
}
/* Authenticated manifest evidence: bounded canonical text, ECDsa-P256/SHA256
   over the manifest bytes only. */
sealed class UpdateManifest {
 /// <summary>
 /// No BOM is emitted, and decoding throws on invalid UTF-8 bytes instead of substituting
 /// characters.
 /// </summary>
 internal static readonly UTF8Encoding Utf8=new UTF8Encoding(false,true);
 internal string Version,Hash,Digest; internal long Sequence,Bytes; internal int Rollout;
 internal byte[] Raw,Signature;
 internal static byte[] Encode(string version,long sequence,int rollout,long bytes,string hash){
  version=ReleaseVersion.Normalize(version);
  // Each of the seven lines ends in "\n", and numbers use the invariant culture. Parse depends on
  // this exact layout when it re-encodes and compares.
  return Utf8.GetBytes("MEMGUARD-UPDATE-1\nversion="+version+"\nsequence="+sequence.ToString(CultureInfo.InvariantCulture)+"\nrollout="+rollout.ToString(CultureInfo.InvariantCulture)+"\nfile=MemGuard.exe\nbytes="+bytes.ToString(CultureInfo.InvariantCulture)+"\nsha256="+hash+"\n");
 }
 internal static UpdateManifest Read(string dir,string publicKey){
  // It passes 2048 and 64, the same sizes Parse then enforces.
  byte[] raw=UpdateFiles.Read(Path.Combine(dir,"manifest.txt"),2048), sig=UpdateFiles.Read(Path.Combine(dir,"manifest.sig"),64);
  return Parse(raw,sig,publicKey);
 }
 internal static UpdateManifest Parse(byte[] raw,byte[] sig,string publicKey){
  if(raw==null||sig==null||raw.Length==0||raw.Length>2048) throw new InvalidDataException("Размер манифеста / Invalid manifest size");
  // The signature is checked before any text is decoded or parsed.
  VerifySignature(raw,sig,publicKey);
  // Seven newline-terminated lines split into eight parts, with the last one empty. A "\r" would
  // stay inside a field and fail the comparisons.
  var s=Utf8.GetString(raw).Split('\n');
  if(s.Length!=8||s[0]!="MEMGUARD-UPDATE-1"||s[7]!=""||s[4]!="file=MemGuard.exe")
   throw new InvalidDataException("Формат манифеста / Invalid manifest format");
  UpdateManifest m=new UpdateManifest();
  m.Version=Field(s[1],"version="); string normalized;
  if(!ReleaseVersion.TryNormalize(m.Version,out normalized)||normalized!=m.Version)
   throw new InvalidDataException("Неканоническая версия / Invalid version");
  m.Sequence=Number(Field(s[2],"sequence=")); m.Rollout=(int)Number(Field(s[3],"rollout="));
  m.Bytes=Number(Field(s[5],"bytes=")); m.Hash=Field(s[6],"sha256=");
  // Rollout may only be 5 or 100. The payload size must be between 1 byte and 64 MiB.
  if(s[7]!=""||m.Sequence<1||(m.Rollout!=5&&m.Rollout!=100)||m.Bytes<1||m.Bytes>64*1024*1024||!UpdateFiles.IsHash(m.Hash))
   throw new InvalidDataException("Поля манифеста / Invalid manifest fields");
  // Digest hashes the signed bytes; LauncherManifest.Parse requires this value.
  m.Raw=raw; m.Signature=sig; m.Digest=UpdateFiles.Hash(raw);
  // Re-encoding catches any field whose text differs from its parsed value, so exactly one byte
  // form is accepted for a given set of values.
  if(!UpdateFiles.Equal(raw,Encode(m.Version,m.Sequence,m.Rollout,m.Bytes,m.Hash)))
   throw new InvalidDataException("Неканонический манифест / Noncanonical manifest");
  return m;
 }
 internal static void VerifySignature(byte[] raw,byte[] sig,string publicKey){
  // 64 bytes is the raw r||s signature size for P-256.
  if(sig.Length!=64||String.IsNullOrEmpty(publicKey))
   throw new InvalidDataException("Ключ подписи не настроен / Update signing key not configured");
  using(var rawKey=CngKey.Import(Convert.FromBase64String(publicKey),CngKeyBlobFormat.EccPublicBlob))
  using(var ecdsa=new ECDsaCng(rawKey)){
   // Rejects keys from other curves that the blob might describe.
   if(ecdsa.KeySize!=256) throw new InvalidDataException("Требуется ECDSA P-256");
   ecdsa.HashAlgorithm=CngAlgorithm.Sha256;
   // VerifyData hashes raw with SHA-256 before checking the signature.
   if(!ecdsa.VerifyData(raw,sig)) throw new InvalidDataException("Неверная подпись / Invalid update signature");
  }
 }
 internal static string Field(string s,string prefix){if(!s.StartsWith(prefix,StringComparison.Ordinal))throw new InvalidDataException("Поле манифеста");return s.Substring(prefix.Length);}
 /// <summary>
 /// NumberStyles.None rejects signs and whitespace. The round-trip check rejects leading zeros, so
 /// "007" fails.
 /// </summary>
 internal static long Number(string s){long v;if(!Int64.TryParse(s,NumberStyles.None,CultureInfo.InvariantCulture,out v)||v.ToString(CultureInfo.InvariantCulture)!=s)throw new InvalidDataException("Число манифеста");return v;}
}
sealed class LauncherManifest {
 // Binds the exact launcher bytes to one exact signed application manifest digest.
 internal const string FileName="MemGuardLauncher.exe"; internal long Bytes; internal string Hash;
 internal static byte[] Encode(string appDigest,long bytes,string hash){
  return UpdateManifest.Utf8.GetBytes("MEMGUARD-LAUNCHER-1\napp_manifest_sha256="+appDigest+"\nfile=MemGuardLauncher.exe\nbytes="+bytes.ToString(CultureInfo.InvariantCulture)+"\nsha256="+hash+"\n");
 }
 internal static LauncherManifest Read(string dir,string key,string appDigest){
  byte[] raw=UpdateFiles.Read(Path.Combine(dir,"launcher.manifest"),1024), sig=UpdateFiles.Read(Path.Combine(dir,"launcher.sig"),64);
  var m=Parse(raw,sig,key,appDigest);
  // The executable is checked against the signed size and hash through a temporary UpdateManifest
  // carrying only Bytes and Hash.
  UpdateStore.VerifyExe(Path.Combine(dir,FileName),new UpdateManifest{Bytes=m.Bytes,Hash=m.Hash});
  return m;
 }
 internal static LauncherManifest Parse(byte[] raw,byte[] signature,string key,string appDigest){
  if(raw==null||raw.Length==0||raw.Length>1024||signature==null||signature.Length!=64)
   throw new InvalidDataException("Invalid launcher evidence size");
  UpdateManifest.VerifySignature(raw,signature,key);
  var fields=UpdateManifest.Utf8.GetString(raw).Split('\n');
  // The embedded app digest must equal the caller's value exactly, which binds this launcher to
  // one application manifest.
  if(fields.Length!=6||fields[0]!="MEMGUARD-LAUNCHER-1"||fields[1]!="app_manifest_sha256="+appDigest||fields[2]!="file=MemGuardLauncher.exe"||fields[5]!="")
   throw new InvalidDataException("Манифест запускателя / Invalid launcher manifest");
  var m=new LauncherManifest{Bytes=UpdateManifest.Number(UpdateManifest.Field(fields[3],"bytes=")),Hash=UpdateManifest.Field(fields[4],"sha256=")};
  // The launcher may be at most 1 MiB. Re-encoding enforces canonical bytes, as in
  // UpdateManifest.Parse.
  if(m.Bytes<1||m.Bytes>1048576||!UpdateFiles.IsHash(m.Hash)||!UpdateFiles.Equal(raw,Encode(appDigest,m.Bytes,m.Hash)))
   throw new InvalidDataException("Поля запускателя / Invalid launcher fields");
  return m;
 }
}
sealed class LauncherWitness {
 // Private copies of raw launcher evidence and its signature.
 private readonly byte[] raw, signature;
 /// <summary>
 /// Clones on entry and on every copy-out, so outside changes to the arrays never reach the stored
 /// evidence.
 /// </summary>
 internal LauncherWitness(byte[] raw,byte[] signature){this.raw=(byte[])raw.Clone();this.signature=(byte[])signature.Clone();}
 internal byte[] CopyRaw(){return (byte[])raw.Clone();}
 internal byte[] CopySignature(){return (byte[])signature.Clone();}
 /// <summary>
 /// Reads the bound app digest after checking only its shape, not the signature; Manifest and
 /// Verify perform the signature check.
 /// </summary>
 internal string DescriptorDigest { get { var f=UpdateManifest.Utf8.GetString(raw).Split('\n');
  if(f.Length!=6||!f[1].StartsWith("app_manifest_sha256=",StringComparison.Ordinal)||!UpdateFiles.IsHash(f[1].Substring("app_manifest_sha256=".Length)))throw new InvalidDataException("Invalid launcher witness binding");return f[1].Substring("app_manifest_sha256=".Length);}}
 /// <summary>
 /// Re-parses and re-verifies the stored bytes on every call.
 /// </summary>
 internal LauncherManifest Manifest(string key,string appDigest){return LauncherManifest.Parse(raw,signature,key,appDigest);}
 /// <summary>
 /// Also checks the launcher file on disk against the signed size and hash.
 /// </summary>
 internal LauncherManifest Verify(string key,string appDigest,string file){var m=Manifest(key,appDigest);UpdateStore.VerifyExe(file,new UpdateManifest{Bytes=m.Bytes,Hash=m.Hash});return m;}
}
}
