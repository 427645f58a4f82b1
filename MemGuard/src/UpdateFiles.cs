/*
 * Guarded file helpers for the update store. File paths pass through PathOf, which accepts only
 * local absolute drive paths with no reparse points, before they are read, hashed or written.
 * Writes go first to a sibling ".partial" or ".new-" file, which is flushed, checked where needed,
 * and then moved or replaced over the target. Smaller helpers give lowercase SHA-256 hex digests,
 * evidence IDs and a rollout bucket.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
namespace CynoRen.MemGuard { internal static class UpdateFiles {
 internal const long MaxExe = 64L << 20;
 /// <summary>
 /// GetFileInformationByHandle fills FileIdentity, whose field order follows the Win32
 /// BY_HANDLE_FILE_INFORMATION layout; Links is the hard-link count.
 /// </summary>
 [DllImport("kernel32.dll", SetLastError=true)]
 static extern bool GetFileInformationByHandle([System.Runtime.InteropServices.In] SafeFileHandle handle, [System.Runtime.InteropServices.Out] out FileIdentity information);
 [StructLayout(LayoutKind.Sequential)] struct FileIdentity { internal uint Attributes; internal System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written; internal uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
 /// <summary>
 /// Opens or creates the file with no sharing and write-through, refuses it if it has more than one
 /// hard link, and then truncates it to empty. The stream is disposed if any check fails.
 /// </summary>
 internal static FileStream OpenPartial(string path){FileStream f=new FileStream(PathOf(path),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,4096,FileOptions.WriteThrough);try{FileIdentity identity;if(!GetFileInformationByHandle(f.SafeFileHandle,out identity)||identity.Links!=1)throw new InvalidDataException("Partial-file aliases are refused");f.SetLength(0);return f;}catch{f.Dispose();throw;}}
 /// <summary>
 /// Requires a drive-letter root of exactly three characters, such as "C:\". It rejects UNC paths
 /// and any colon after the drive letter. It then checks the drive type and walks up every ancestor
 /// of the full path, refusing any reparse point and skipping parts that do not exist yet.
 /// </summary>
 internal static string PathOf(string path){if(string.IsNullOrWhiteSpace(path)||!Path.IsPathRooted(path)||Path.GetPathRoot(path).Length!=3||path.StartsWith("\\\\",StringComparison.Ordinal)||path.IndexOf(':',2)>=0)throw new InvalidDataException("Нужен локальный абсолютный путь / Local absolute path required");string full=Path.GetFullPath(path);DriveType drive=new DriveInfo(Path.GetPathRoot(full)).DriveType;if(drive!=DriveType.Fixed&&drive!=DriveType.Removable)throw new InvalidDataException("Сетевой или неизвестный диск запрещён / Local drive required");for(string cur=full;!string.IsNullOrEmpty(cur);cur=Path.GetDirectoryName(cur))try{if((File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Ссылки запрещены / Reparse point refused");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}return full;}
 /// <summary>
 /// The size is checked before the buffer is allocated, so the int cast cannot overflow for any max
 /// below 2 GiB. A file that shrinks during the read raises EndOfStreamException.
 /// </summary>
 internal static byte[] Read(string path,long max){using(FileStream f=new FileStream(PathOf(path),FileMode.Open,FileAccess.Read,FileShare.Read)){if(f.Length>max)throw new InvalidDataException("Файл слишком велик / File too large");byte[] b=new byte[(int)f.Length];int o=0;while(o<b.Length){int n=f.Read(b,o,b.Length-o);if(n==0)throw new EndOfStreamException();o+=n;}return b;}}
 /// <summary>
 /// Arrays of different lengths return false at once. For equal lengths the XOR of every byte pair
 /// is ORed into d without an early exit.
 /// </summary>
 internal static bool Equal(byte[] a,byte[] b){if(a.Length!=b.Length)return false;int d=0;for(int i=0;i<a.Length;i++)d|=a[i]^b[i];return d==0;}
 /// <summary>
 /// The result is 64 lowercase hex characters, the same form that IsHash accepts.
 /// </summary>
 internal static string Hash(byte[] b){using(SHA256 s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 internal static string HashFile(string p){using(FileStream f=new FileStream(PathOf(p),FileMode.Open,FileAccess.Read,FileShare.Read))return HashStream(f);}
 internal static string HashStream(Stream f){using(SHA256 s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 internal static bool IsHash(string h){if(h==null||h.Length!=64)return false;foreach(char c in h)if(!((c>='0'&&c<='9')||(c>='a'&&c<='f')))return false;return true;}
 /// <summary>
 /// The ID is the first 16 hex characters of a validated digest.
 /// </summary>
 internal static string EvidenceId(string digest){if(!IsHash(digest))throw new InvalidDataException("Invalid evidence digest");return digest.Substring(0,16);}
 /// <summary>
 /// CreateNew makes this fail when the file already exists.
 /// </summary>
 internal static void WriteNew(string path,byte[] b){using(FileStream f=new FileStream(PathOf(path),FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}}
 /// <summary>
 /// Idempotent write. An existing file with other content throws, and so does one longer than
 /// bytes, because of the Read limit. A matching file with no leftover ".partial" returns at once.
 /// Otherwise the bytes are written to ".partial", read back and compared, then moved or replaced
 /// over the target.
 /// </summary>
 internal static void WriteSame(string path,byte[] bytes){path=PathOf(path);bool exists=File.Exists(path);if(exists&&!Equal(Read(path,bytes.LongLength),bytes))throw new InvalidDataException("Conflicting retained evidence");string temp=PathOf(path+".partial");if(exists&&!File.Exists(temp))return;using(FileStream f=OpenPartial(temp)){f.Write(bytes,0,bytes.Length);f.Flush(true);}if(!Equal(Read(temp,bytes.LongLength),bytes))throw new InvalidDataException("Retained evidence changed");if(exists)File.Replace(temp,path,null);else File.Move(temp,path);}
 /// <summary>
 /// An existing valid destination is kept, unless recovery is requested and a ".partial" is left
 /// over. An invalid one throws unless recoverCorruptIncoming is set. A destination that will be
 /// replaced must have exactly one hard link. The copy must match expected.Bytes both before and
 /// during the read. The temp file is verified as an executable before it is moved into place.
 /// </summary>
 internal static void CopyVerified(string source,string destination,UpdateManifest expected,bool recoverCorruptIncoming=false){destination=PathOf(destination);bool replace=false;if(File.Exists(destination)){bool valid=true;try{UpdateStore.VerifyExe(destination,expected);}catch(InvalidDataException){if(!recoverCorruptIncoming)throw;valid=false;}if(valid&&(!recoverCorruptIncoming||!File.Exists(destination+".partial")))return;using(FileStream d=new FileStream(destination,FileMode.Open,FileAccess.Read,FileShare.Read)){FileIdentity i;if(!GetFileInformationByHandle(d.SafeFileHandle,out i)||i.Links!=1)throw new InvalidDataException("Incoming-file aliases are refused");}replace=true;}string temp=PathOf(destination+".partial");using(FileStream from=new FileStream(PathOf(source),FileMode.Open,FileAccess.Read,FileShare.Read),to=OpenPartial(temp)){if(from.Length!=expected.Bytes)throw new InvalidDataException("Prepared file size changed");byte[] buffer=new byte[65536];long copied=0;int n;while((n=from.Read(buffer,0,buffer.Length))>0){copied+=n;if(copied>expected.Bytes)throw new InvalidDataException("Prepared file grew");to.Write(buffer,0,n);}if(copied!=expected.Bytes)throw new EndOfStreamException();to.Flush(true);}UpdateStore.VerifyExe(temp,expected);if(replace)File.Replace(temp,destination,null);else File.Move(temp,destination);}
 /// <summary>
 /// The random ".new-" suffix keeps temp names unique between writers. File.Replace keeps the
 /// previous content at path + ".old".
 /// </summary>
 internal static void Atomic(string path,byte[] b){path=PathOf(path);string temp=path+".new-"+Guid.NewGuid().ToString("N");WriteNew(temp,b);if(File.Exists(path))File.Replace(temp,path,path+".old");else File.Move(temp,path);SweepOldCopies(path);}
 /// <summary>
 /// Deletes files named path + ".old-*" on a best-effort basis. IO and access errors, for each file
 /// and for the listing, are ignored.
 /// </summary>
 static void SweepOldCopies(string path){try{foreach(string old in Directory.EnumerateFiles(Path.GetDirectoryName(path),Path.GetFileName(path)+".old-*")){try{File.Delete(old);}catch(IOException){}catch(UnauthorizedAccessException){}}}catch(IOException){}catch(UnauthorizedAccessException){}}
 /// <summary>
 /// Only the canonical lowercase "D" GUID form is accepted. The first 8 hex digits of the salted
 /// hash, read as a uint and taken mod 10000, give 0–9999. For example, "0001e240" gives 123456,
 /// which becomes bucket 3456.
 /// </summary>
 internal static int Bucket(string id){Guid g;if(!Guid.TryParseExact(id,"D",out g)||g.ToString("D")!=id)throw new InvalidDataException("Номер установки / Invalid installation ID");string h=Hash(Encoding.ASCII.GetBytes("MemGuard.Rollout.v1\n"+id));return(int)(uint.Parse(h.Substring(0,8),NumberStyles.HexNumber,CultureInfo.InvariantCulture)%10000);}
}}
