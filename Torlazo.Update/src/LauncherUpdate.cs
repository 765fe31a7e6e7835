/*
 * Verifies or applies a signed update of the launcher files in one install directory, and reports
 * every outcome as a one-line JSON result. Run loads the embedded build sequence and RSA public
 * key, checks the install and takes a per-install mutex. With --verify it checks the manifest
 * signature and the archive, then stops. With --apply it waits for the parent launcher to exit,
 * then finishes or rolls back any journaled earlier attempt. Next it stages and backs up files
 * under the .torlazo-update folder, replaces the files, starts the new launcher in a job and waits
 * for its acknowledgement before committing. The static fields set by Run and the on-disk journal
 * are the shared state every later step reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class LauncherUpdate {
  /// <summary>
  /// 2^53-1, the largest integer a double holds exactly; Num and the build sequence are capped here
  /// so values survive a JSON round trip.
  /// </summary>
  const long MaxInteger = 9007199254740991L;
  /// <summary>
  /// These are the only names the update may write, back up, restore or delete. Manifest files and
  /// archive entries must come from this list, and Prepare and Rollback record and restore every
  /// entry whether or not it exists.
  /// </summary>
  static readonly string[] Owned = new[]{"Torlazo.exe","Torlazo.pck","Torlazo.Update.exe","Torlazo.Credentials.exe","libgodotopus.windows.template_release.x86_64.dll","libwebrtc_native.windows.template_release.x86_64.dll","READ ME.txt","THIRD_PARTY.md","VOICE-LICENSES.txt","GODOT-COPYRIGHT.txt","build-manifest.json"};
  /// <summary>
  /// Run sets Install from args[3] with any trailing separator removed, and Tx as the transaction
  /// folder inside it; UserData is set only in apply mode.
  /// </summary>
  static string Install, Tx, UserData;
  /// <summary>
  /// Embedded build sequence; apply only proceeds when the manifest sequence is strictly greater.
  /// </summary>
  static long CurrentSequence;
  static RSACryptoServiceProvider Key;
  /// <summary>
  /// The length limit matches the 131072-character bound on envelopes and journals, and JsonGuard
  /// reuses RecursionLimit as its depth limit.
  /// </summary>
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer{MaxJsonLength=131072,RecursionLimit=20};

  /// <summary>
  /// Main catches Fault and reports Code as the result code with exit status 1.
  /// </summary>
  sealed class Fault : Exception { internal readonly string Code; internal Fault(string c):base(c){Code=c;} }
  sealed class FileSpec { internal string Name, Hash; internal long Size; }
  sealed class Package { internal string Version, Hash, Envelope; internal long Sequence, Size; internal List<FileSpec> Files; }

  static void Require(bool value, string code) { if(!value) throw new Fault(code); }
  static Dictionary<string,object> Obj(object o) { var d=o as Dictionary<string,object>; Require(d!=null,"invalid_object"); return d; }
  static object[] Arr(object o) { var a=o as object[]; Require(a!=null,"invalid_array"); return a; }
  static object Field(Dictionary<string,object> d,string k) { Require(d.ContainsKey(k),"missing_field"); return d[k]; }
  static string Str(object o) { Require(o is string,"invalid_string"); return (string)o; }
  /// <summary>
  /// Accepts only a non-negative whole number up to MaxInteger. After the range test, a double is
  /// refused outright. A decimal passes only if its flags word is zero, so a value carrying a
  /// scale, such as 5.0 with scale 1, fails even though it is whole.
  /// </summary>
  static long Num(object o) {
    Require(o is int || o is long || o is decimal || o is double,"invalid_integer");
    decimal n; try { n=Convert.ToDecimal(o,CultureInfo.InvariantCulture); } catch { throw new Fault("invalid_integer"); }
    Require(n>=0m && n<=new decimal(MaxInteger) && decimal.Truncate(n)==n,"invalid_integer");
    Require(o is int || o is long || (o is decimal && decimal.GetBits((decimal)o)[3]==0),"invalid_integer");
    return (long)n;
  }
  /// <summary>
  /// Dictionary keys are unique, so an equal count plus every key present means the object holds
  /// exactly these keys; any extra key fails as unexpected_field.
  /// </summary>
  static void Fields(Dictionary<string,object> d,params string[] keys) { Require(d.Count==keys.Length,"unexpected_field"); foreach(var k in keys) Field(d,k); }
  static string HashString(object o) { var s=Str(o); Require(Regex.IsMatch(s,"^[0-9a-f]{64}$"),"invalid_hash"); return s; }
  static string Hex(byte[] a) { return BitConverter.ToString(a).Replace("-","").ToLowerInvariant(); }
  static string Digest(byte[] a) { using(var h=SHA256.Create()) return Hex(h.ComputeHash(a)); }
  static string HashFile(string p) { Safe(p); using(var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read))using(var h=SHA256.Create())return Hex(h.ComputeHash(f)); }
  /// <summary>
  /// Checks the length before allocating, then reads until the buffer is full and fails with
  /// file_changed if the file ends early. The strict UTF-8 decoder throws on invalid bytes.
  /// </summary>
  static string ReadBounded(string p,int limit) { Safe(p); using(var f=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read)){Require(f.Length<=limit,"file_too_large");var b=new byte[(int)f.Length];int o=0,r;while(o<b.Length&&(r=f.Read(b,o,b.Length-o))!=0)o+=r;Require(o==b.Length,"file_changed");return new UTF8Encoding(false,true).GetString(b);}}
  static string Resource(string name) { using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){Require(s!=null,"missing_build_resource");using(var r=new StreamReader(s))return r.ReadToEnd();}}
  /// <summary>
  /// JsonGuard scans the raw text first, so duplicate keys, control characters, excess depth and
  /// trailing text are rejected before deserializing; the top level must be an object.
  /// </summary>
  static Dictionary<string,object> Parse(string s) { new JsonGuard(s).Check(); return Obj(Json.DeserializeObject(s)); }
  static bool IsOwned(string n) { return Array.IndexOf(Owned,n)>=0; }

  /// <summary>
  /// Unwraps and validates a signed manifest. The envelope holds key_id, a base64 payload and a
  /// signature. The 512-byte signature matches the 4096-bit key Run requires, and it is checked
  /// with SHA-256 over the raw payload bytes before the payload is parsed. With newer true the
  /// sequence must exceed CurrentSequence; apply and Recover pass false because recovery must run
  /// before that comparison.
  /// </summary>
  static Package Manifest(string envelope,bool newer) {
    Require(envelope.Length<=131072,"manifest_too_large");
    var outer=Parse(envelope); Fields(outer,"key_id","payload","signature");
    Require(Str(outer["key_id"])=="torlazo-updates-1","unknown_key");
    byte[] payload,signature;
    try{payload=Convert.FromBase64String(Str(outer["payload"]));signature=Convert.FromBase64String(Str(outer["signature"]));}catch{throw new Fault("invalid_base64");}
    Require(payload.Length<=65536&&signature.Length==512,"invalid_signature");
    Require(Key.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature),"invalid_signature");
    var signed=Parse(new UTF8Encoding(false,true).GetString(payload)); Fields(signed,"schema","kind","channel","version","sequence","platforms");
    Require(Num(signed["schema"])==1 && Str(signed["kind"])=="torlazo-launcher" && Str(signed["channel"])=="stable","wrong_channel");
    var p=new Package{Version=Str(signed["version"]),Sequence=Num(signed["sequence"]),Envelope=envelope,Files=new List<FileSpec>()};
    // Version must be plain major.minor.patch without leading zeros, and its derived sequence must
    // equal the signed one: 1.2.3 gives 1*10000+2*100+3 = 10203.
    var match=Regex.Match(p.Version,"^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$"); Require(match.Success,"invalid_version");
    // TryParse rejects digit runs too long for a long before the values are used, and the checked
    // arithmetic then catches overflow in the sum.
    long major,minor,patch; Require(long.TryParse(match.Groups[1].Value,out major)&&long.TryParse(match.Groups[2].Value,out minor)&&long.TryParse(match.Groups[3].Value,out patch),"invalid_version");
    major=long.Parse(match.Groups[1].Value); minor=long.Parse(match.Groups[2].Value); patch=long.Parse(match.Groups[3].Value); long seq;
    try{seq=checked(major*10000+minor*100+patch);}catch{throw new Fault("invalid_version");}
    // Keeping patch below 100 stops it from spilling into the minor digits of the sequence.
    Require(patch<100 && seq<=MaxInteger && seq==p.Sequence,"invalid_sequence");
    if(newer) Require(p.Sequence>CurrentSequence,"not_newer");
    var platform=Obj(Field(Obj(signed["platforms"]),"windows"));
    Fields(platform,"path","sha256","size","engine","loader_api","files");
    p.Hash=HashString(platform["sha256"]);p.Size=Num(platform["size"]);
    // The archive path must name the archive by its own signed hash, and the size must be
    // positive.
    Require(p.Size>0 && Str(platform["path"])=="/updates/launchers/"+p.Hash+".zip","invalid_archive_path");
    Require(Regex.IsMatch(Str(platform["engine"]),"^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$"),"invalid_engine");
    // engine is only format-checked and loader_api only range-checked; neither is stored in the
    // Package.
    var api=Num(platform["loader_api"]); Require(api>=1 && api<=999,"invalid_loader_api");
    // Names must be unique ignoring case, so Torlazo.exe and torlazo.exe cannot both be listed,
    // while IsOwned itself compares exactly.
    var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var o in Arr(platform["files"])) { var f=Obj(o); Fields(f,"name","sha256","size"); var n=Str(f["name"]); Require(IsOwned(n)&&names.Add(n),"invalid_file_name"); p.Files.Add(new FileSpec{Name=n,Hash=HashString(f["sha256"]),Size=Num(f["size"])});}
    // Torlazo.exe, Torlazo.pck and Torlazo.Update.exe must appear in every manifest; the other
    // owned files are optional.
    Require(names.Contains("Torlazo.exe")&&names.Contains("Torlazo.pck")&&names.Contains("Torlazo.Update.exe"),"missing_required_file");
    return p;
  }

  /// <summary>
  /// Walks from the full path up to the root and fails with reparse_path if any existing component
  /// is a reparse point, such as a symbolic link or junction. Components that do not exist yet are
  /// skipped, so paths about to be created can be checked. The walk ends when GetDirectoryName
  /// yields null or its own input.
  /// </summary>
  static void Safe(string path) {
    var p=Path.GetFullPath(path);
    while(!string.IsNullOrEmpty(p)){
      try{Require((File.GetAttributes(p)&FileAttributes.ReparsePoint)==0,"reparse_path");}
      catch(FileNotFoundException){}
      catch(DirectoryNotFoundException){}
      var next=Path.GetDirectoryName(p);
      if(next==p)break;
      p=next;
    }
  }
  /// <summary>
  /// Install must be an existing directory deeper than its drive root: C:\ trims to the same length
  /// as its root and fails, while C:\Games\Torlazo passes. No owned name may be a directory, the
  /// launcher executable and pack must exist, and Tx must not be a plain file. Apply runs this
  /// again after the parent exits.
  /// </summary>
  static void InstallCheck() {
    Safe(Install);
    Require(Directory.Exists(Install)&&Install.TrimEnd('\\').Length>Path.GetPathRoot(Install).TrimEnd('\\').Length,"invalid_install");
    foreach(var n in Owned){var p=Path.Combine(Install,n);Safe(p);Require(!Directory.Exists(p),"owned_directory");}
    Require(File.Exists(Path.Combine(Install,"Torlazo.exe"))&&File.Exists(Path.Combine(Install,"Torlazo.pck")),"not_installed");
    Safe(Tx);Require(!File.Exists(Tx),"invalid_transaction_directory");
  }
  /// <summary>
  /// Checks the whole zip against the signed size and hash, then rewinds and checks each entry.
  /// With stage null it only verifies; otherwise each entry is also written into stage.
  /// </summary>
  static void Archive(Package p,string zip,string stage) {
    Safe(zip);
    using(var file=new FileStream(zip,FileMode.Open,FileAccess.Read,FileShare.Read)) {
      Require(file.Length==p.Size,"archive_hash_or_size");
      using(var sha=SHA256.Create())Require(Hex(sha.ComputeHash(file))==p.Hash,"archive_hash_or_size");
      file.Position=0;
      using(var zipped=new ZipArchive(file,ZipArchiveMode.Read)) {
        // Equal counts, together with the per-entry name and size checks below, tie the archive to
        // the manifest's file list.
        Require(zipped.Entries.Count==p.Files.Count,"archive_file_set");
        var found=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(ZipArchiveEntry entry in zipped.Entries) {
          Require(IsOwned(entry.FullName)&&found.Add(entry.FullName),"archive_file_name");
          // The high 16 bits of ExternalAttributes carry a Unix mode. Masking with 0xF000 keeps
          // the file type, and only none or a regular file (0x8000) is allowed. 1040 covers the
          // Windows directory and reparse-point attribute bits, so directories and links are
          // refused.
          var mode=(entry.ExternalAttributes>>16)&61440;
          Require((mode==0||mode==32768)&&(entry.ExternalAttributes&1040)==0,"archive_link");
          var spec=p.Files.Find(f=>f.Name==entry.FullName); Require(spec!=null && entry.Length==spec.Size,"archive_entry_size");
          using(var input=entry.Open()) {
            using(var sha=SHA256.Create()) {
              // CreateNew fails if the staged name already exists, so a leftover stage file is
              // never silently reused.
              var target=stage==null?null:Path.Combine(stage,spec.Name);if(target!=null)Safe(target);
              var output=target==null?null:new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough);
              try{
                var buffer=new byte[65536];long n=0;int r;
                // The running count is checked per chunk, so an entry that decompresses to more
                // than its declared size is stopped before the rest is written.
                while((r=input.Read(buffer,0,buffer.Length))>0){n=checked(n+r);Require(n<=spec.Size,"archive_entry_size");sha.TransformBlock(buffer,0,r,buffer,0);if(output!=null)output.Write(buffer,0,r);}
                // Both the total length and the streamed SHA-256 must match the manifest, and
                // Flush(true) pushes the data to disk before the file is closed.
                sha.TransformFinalBlock(new byte[0],0,0);Require(n==spec.Size && Hex(sha.Hash)==spec.Hash,"archive_entry_hash");
                if(output!=null)output.Flush(true);
              }finally{if(output!=null)output.Dispose();}
            }
          }
        }
      }
    }
  }
  /// <summary>
  /// Writes to path.tmp with write-through and flushes to disk, then swaps the file in with
  /// File.Replace or File.Move, so readers find either the old or the new complete file.
  /// </summary>
  static void Durable(string path,string text) {
    Safe(path);var tmp=path+".tmp";Safe(tmp);
    using(var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){var b=new UTF8Encoding(false).GetBytes(text);f.Write(b,0,b.Length);f.Flush(true);}
    if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);
  }
  /// <summary>
  /// In-memory copy of journal.json: schema, phase, token, envelope, prior file states, and the
  /// recorded child pid and start ticks.
  /// </summary>
  static Dictionary<string,object> Journal;
  /// <summary>
  /// Set only once Tx exists in apply mode; before that, Log and the result.json copy are skipped.
  /// </summary>
  static bool Mutating;
  /// <summary>
  /// Phase is updated in memory before the write, so the saved file and Journal agree on it.
  /// </summary>
  static void SaveJournal(string phase) { Journal["phase"]=phase; Durable(Path.Combine(Tx,"journal.json"),Json.Serialize(Journal)); }
  static void Log(string code) { if(!Mutating)return;Safe(Path.Combine(Tx,"update.log"));File.AppendAllText(Path.Combine(Tx,"update.log"),DateTime.UtcNow.ToString("o")+" "+code+Environment.NewLine); }
  /// <summary>
  /// Always prints the JSON result to standard output. Writing result.json and the log is best
  /// effort, so a failure there cannot replace the outcome being reported.
  /// </summary>
  static void Result(string code,bool ok) {
    var text=Json.Serialize(new Dictionary<string,object>{{"ok",ok},{"code",code}});
    Console.WriteLine(text);
    if(Mutating)try{Durable(Path.Combine(Tx,"result.json"),text);Log(code);}catch{}
  }
  /// <summary>
  /// Checks the source against the recorded size and hash before copying, and the copy afterwards.
  /// CreateNew means the target must not exist, which is why callers delete their temporary first.
  /// </summary>
  static void CopyVerified(string from,string to,long size,string hash) {
    Safe(from);Safe(to);Require(new FileInfo(from).Length==size && HashFile(from)==hash,"backup_changed");
    using(var input=new FileStream(from,FileMode.Open,FileAccess.Read,FileShare.Read))using(var output=new FileStream(to,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough)){input.CopyTo(output,65536);output.Flush(true);}
    Require(new FileInfo(to).Length==size && HashFile(to)==hash,"copy_mismatch");
  }
  /// <summary>
  /// WaitForSingleObject returns this while the process is still running, and 0 once it has exited.
  /// </summary>
  const uint WAIT_TIMEOUT=0x00000102;
  [System.Runtime.InteropServices.DllImport("kernel32.dll")]static extern bool CloseHandle(IntPtr handle);
  [System.Runtime.InteropServices.DllImport("kernel32.dll")]static extern uint WaitForSingleObject(IntPtr handle,uint milliseconds);
  [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]static extern bool QueryFullProcessImageName(IntPtr process,uint flags,StringBuilder name,ref int length);
  /// <summary>
  /// Mirrors the Win32 STARTUPINFOW layout; StartupEx and ProcessInfo below mirror STARTUPINFOEXW
  /// and PROCESS_INFORMATION for CreateProcess.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]struct StartupInfo{internal int Size;internal string Reserved,Desktop,Title;internal int X,Y,XSize,YSize,XChars,YChars,Fill,Flags;internal short Show,ReservedSize;internal IntPtr ReservedPtr,Input,Output,Error;}
  struct StartupEx{internal StartupInfo Startup;internal IntPtr Attributes;}
  struct ProcessInfo{internal IntPtr Process,Thread;internal int Pid,Tid;}
  [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]static extern bool CreateProcess(string application,StringBuilder command,IntPtr processSecurity,IntPtr threadSecurity,bool inheritHandles,uint flags,IntPtr environment,string directory,ref StartupEx startup,out ProcessInfo process);
  /// <summary>
  /// These mirror the basic and extended job limit structures that SetInformationJobObject reads.
  /// </summary>
  struct BasicLimits{internal long ProcessTime,JobTime;internal uint Flags;internal UIntPtr MinWorking,MaxWorking;internal uint ProcessCount;internal UIntPtr Affinity;internal uint Priority,Scheduling;}
  struct IoCounters{internal ulong ReadOps,WriteOps,OtherOps,ReadBytes,WriteBytes,OtherBytes;}
  struct ExtendedLimits{internal BasicLimits Basic;internal IoCounters Io;internal UIntPtr ProcessMemory,JobMemory,PeakProcessMemory,PeakJobMemory;}
  [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]static extern IntPtr CreateJobObject(IntPtr security,string name);
  [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)]static extern bool SetInformationJobObject(IntPtr job,int kind,ref ExtendedLimits limits,int length);
  [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)]static extern bool InitializeProcThreadAttributeList(IntPtr list,int count,int flags,ref IntPtr size);
  [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true)]static extern bool UpdateProcThreadAttribute(IntPtr list,uint flags,IntPtr attribute,IntPtr value,IntPtr size,IntPtr previous,IntPtr returned);
  [System.Runtime.InteropServices.DllImport("kernel32.dll")]static extern void DeleteProcThreadAttributeList(IntPtr list);
  /// <summary>
  /// Job holding the launcher started by Ack; closing it while kill-on-close is set ends that
  /// launcher.
  /// </summary>
  static IntPtr ChildJob=IntPtr.Zero;
  static Process Spawned;
  /// <summary>
  /// Info class 9 is the extended limit information. 0x1000 lets processes the child starts leave
  /// the job silently. 0x2000 is set only while killOnClose is true and terminates the job's
  /// processes when its last handle closes. Clearing it after the acknowledgement lets
  /// CloseChildJob leave the committed launcher running.
  /// </summary>
  static void JobLimit(bool killOnClose) {
    var info=new ExtendedLimits();info.Basic.Flags=0x00001000|(killOnClose?0x00002000u:0);
    Require(SetInformationJobObject(ChildJob,9,ref info,System.Runtime.InteropServices.Marshal.SizeOf(typeof(ExtendedLimits))),"child_job_failed");
  }
  static void CloseChildJob() { if(ChildJob!=IntPtr.Zero){CloseHandle(ChildJob);ChildJob=IntPtr.Zero;} }
  /// <summary>
  /// Starts Torlazo.exe already inside a new kill-on-close job, so it never runs outside the job,
  /// even briefly.
  /// </summary>
  static Process LaunchGuarded(string arguments) {
    ChildJob=CreateJobObject(IntPtr.Zero,null);Require(ChildJob!=IntPtr.Zero,"child_job_failed");JobLimit(true);
    IntPtr list=IntPtr.Zero,jobValue=IntPtr.Zero,listSize=IntPtr.Zero;bool initialized=false,created=false,handedOver=false;var info=new ProcessInfo();
    try{
      // The first call only reports the needed buffer size through listSize; its false return is
      // expected.
      InitializeProcThreadAttributeList(IntPtr.Zero,1,0,ref listSize);Require(listSize!=IntPtr.Zero,"child_job_failed");
      list=System.Runtime.InteropServices.Marshal.AllocHGlobal(listSize);Require(InitializeProcThreadAttributeList(list,1,0,ref listSize),"child_job_failed");initialized=true;
      jobValue=System.Runtime.InteropServices.Marshal.AllocHGlobal(IntPtr.Size);System.Runtime.InteropServices.Marshal.WriteIntPtr(jobValue,ChildJob);
      // 0x0002000D is the job-list attribute, which places the new process in ChildJob at
      // creation.
      Require(UpdateProcThreadAttribute(list,0,new IntPtr(0x0002000D),jobValue,new IntPtr(IntPtr.Size),IntPtr.Zero,IntPtr.Zero),"child_job_failed");
      var startup=new StartupEx();startup.Startup.Size=System.Runtime.InteropServices.Marshal.SizeOf(typeof(StartupEx));startup.Attributes=list;
      var exe=Path.Combine(Install,"Torlazo.exe");
      // The flags combine no-window with extended startup info, so the attribute list is read.
      Require(CreateProcess(exe,new StringBuilder("\""+exe+"\" "+arguments),IntPtr.Zero,IntPtr.Zero,false,0x08080000,IntPtr.Zero,Install,ref startup,out info),"launch_failed");created=true;
      // The native process handle is still open here, so the pid cannot have been reused. Reading
      // Handle makes the Process object open its own handle before the finally block closes the
      // native ones.
      var child=Process.GetProcessById(info.Pid);IntPtr handle=child.Handle;handedOver=true;return child;
    }finally{
      // On any failure before hand-over, closing the job ends a created child, and the code then
      // waits up to 10 s for it.
      if(!handedOver){CloseChildJob();if(created)WaitForSingleObject(info.Process,10000);}
      if(info.Thread!=IntPtr.Zero)CloseHandle(info.Thread);
      if(info.Process!=IntPtr.Zero)CloseHandle(info.Process);
      if(initialized)DeleteProcThreadAttributeList(list);
      if(list!=IntPtr.Zero)System.Runtime.InteropServices.Marshal.FreeHGlobal(list);
      if(jobValue!=IntPtr.Zero)System.Runtime.InteropServices.Marshal.FreeHGlobal(jobValue);
    }
  }
  /// <summary>
  /// Returns null when the pid names no process or one that has already exited. Otherwise it
  /// returns the Process only if its image path is Install\Torlazo.exe; any other running process
  /// fails as wrong_parent.
  /// </summary>
  static Process Parent(int pid) {
    Require(pid>0&&pid!=Process.GetCurrentProcess().Id,"invalid_parent");
    Process p;try{p=Process.GetProcessById(pid);}catch(ArgumentException){return null;}
    try {
      IntPtr handle=p.Handle;uint wait=WaitForSingleObject(handle,0);
      if(wait==0){p.Dispose();return null;}
      Require(wait==WAIT_TIMEOUT,"wrong_parent");
      var name=new StringBuilder(32768);int capacity=name.Capacity;
      // If the image name cannot be read, a process that exited meanwhile counts as gone rather
      // than wrong.
      if(!QueryFullProcessImageName(handle,0,name,ref capacity)){if(WaitForSingleObject(handle,0)==0){p.Dispose();return null;}throw new Fault("wrong_parent");}
      Require(string.Equals(Path.GetFullPath(name.ToString()),Path.Combine(Install,"Torlazo.exe"),StringComparison.OrdinalIgnoreCase),"wrong_parent");return p;
    } catch(InvalidOperationException) {
      p.Dispose();return null;
    } catch(System.ComponentModel.Win32Exception e) {
      p.Dispose();
      // Native errors 87 and 1168, invalid parameter and not found, are taken to mean the process
      // has disappeared.
      if(e.NativeErrorCode==87||e.NativeErrorCode==1168)return null;
      throw new Fault("wrong_parent");
    } catch { p.Dispose(); throw new Fault("wrong_parent"); }
  }
  /// <summary>
  /// Closing the job first ends the child while kill-on-close is set. Otherwise the child gets 1 s
  /// to exit before Kill and a further 10 s wait.
  /// </summary>
  static void KillSpawned() { CloseChildJob();if(Spawned!=null){try{if(!Spawned.WaitForExit(1000)){Spawned.Kill();Require(Spawned.WaitForExit(10000),"child_exit_failed");}}catch(InvalidOperationException){}Spawned.Dispose();Spawned=null;} }
  /// <summary>
  /// Used during recovery, when the child is known only from the journal, and pid 0 means none was
  /// started. The process is killed only if its UTC start ticks and executable path both match, so
  /// an unrelated process that reused the pid survives.
  /// </summary>
  static void KillRecorded() {
    long pid=Num(Journal["child_pid"]),started;
    Require(long.TryParse(Str(Journal["child_start"]),NumberStyles.None,CultureInfo.InvariantCulture,out started)&&started>=0,"invalid_journal");
    if(pid==0)return;
    Process p;try{p=Process.GetProcessById(checked((int)pid));}catch(ArgumentException){return;}
    using(p) {
      try {
        IntPtr handle=p.Handle;
        if(p.HasExited)return;
        var startTime=p.StartTime;
        if(startTime.ToUniversalTime().Ticks==started && string.Equals(Path.GetFullPath(p.MainModule.FileName),Path.Combine(Install,"Torlazo.exe"),StringComparison.OrdinalIgnoreCase)) { p.Kill();Require(p.WaitForExit(10000),"child_exit_failed"); }
      } catch(InvalidOperationException) {}
    }
  }
  /// <summary>
  /// Works in two passes. The first checks every recorded backup before anything is touched, so a
  /// bad backup stops the rollback with the install unchanged. The second restores each previously
  /// existing file through restore.bin and deletes owned files that did not exist before.
  /// </summary>
  static void Rollback() {
    var prior=Obj(Journal["prior"]);Fields(prior,Owned);
    foreach(var n in Owned){var m=Obj(prior[n]);Fields(m,"exists","size","sha256");
      Require(m["exists"] is bool,"invalid_journal");long s=Num(m["size"]);string h=HashString(m["sha256"]);
      if((bool)m["exists"]){var b=Path.Combine(Tx,"backup",n);Require(File.Exists(b)&&new FileInfo(b).Length==s&&HashFile(b)==h,"backup_invalid");}}
    foreach(var n in Owned){var m=Obj(prior[n]);var p=Path.Combine(Install,n);Safe(p);
      if((bool)m["exists"]){var b=Path.Combine(Tx,"backup",n);var tmp=Path.Combine(Tx,"restore.bin");Safe(tmp);if(File.Exists(tmp))File.Delete(tmp);CopyVerified(b,tmp,Num(m["size"]),Str(m["sha256"]));if(File.Exists(p))File.Replace(tmp,p,null);else File.Move(tmp,p);} else if(File.Exists(p))File.Delete(p);}
    SaveJournal("rolled_back");Log("rollback_complete");
  }
  /// <summary>
  /// Moves stage, backup and the journal into history/&lt;token&gt; and copies result.json, leaving
  /// Tx without a journal. The journal moves last, so an interrupted retire is retried on the next
  /// Recover, and the existence checks skip folders already moved.
  /// </summary>
  static void Retire() {
    string token=Str(Journal["token"]); Require(Regex.IsMatch(token,"^[0-9a-f]{32}$"),"invalid_journal");
    string history=Path.Combine(Tx,"history"); Safe(history); Directory.CreateDirectory(history);
    string destination=Path.Combine(history,token); Safe(destination); Require(!File.Exists(destination),"history_conflict"); Directory.CreateDirectory(destination);
    foreach(string child in new[]{"stage","backup"}) {
      string source=Path.Combine(Tx,child); Safe(source);
      if(Directory.Exists(source)) Directory.Move(source,Path.Combine(destination,child));
    }
    string result=Path.Combine(Tx,"result.json"),resultCopy=Path.Combine(destination,"result.json"); Safe(result); Safe(resultCopy);
    if(File.Exists(result) && !File.Exists(resultCopy)) File.Copy(result,resultCopy);
    File.Move(Path.Combine(Tx,"journal.json"),Path.Combine(destination,"journal.json"));
    Journal=null;
  }
  /// <summary>
  /// Handles a journal left by an earlier apply; without one, stray stage or backup folders fail as
  /// orphaned_transaction. The journal's envelope signature is checked again. The phases prepared,
  /// applying and awaiting_ack mean owned files may have changed or the new launcher may be
  /// running, so the recorded child is killed and the prior files restored. Staging, committed and
  /// rolled_back are only retired. Returns whether a rollback ran.
  /// </summary>
  static bool Recover() {
    string journal=Path.Combine(Tx,"journal.json");Safe(journal);
    if(!File.Exists(journal)){Require(!Directory.Exists(Path.Combine(Tx,"stage"))&&!Directory.Exists(Path.Combine(Tx,"backup")),"orphaned_transaction");return false;}
    Journal=Parse(ReadBounded(journal,131072));Fields(Journal,"schema","phase","token","envelope","prior","child_pid","child_start");
    Require(Num(Journal["schema"])==1,"invalid_journal");
    Manifest(Str(Journal["envelope"]),false);
    string recordedPhase=Str(Journal["phase"]);
    Require(Regex.IsMatch(Str(Journal["token"]),"^[0-9a-f]{32}$"),"invalid_journal");
    Require(Array.IndexOf(new[]{"staging","prepared","applying","awaiting_ack","committed","rolled_back"},recordedPhase)>=0,"invalid_journal");
    bool rollBack=recordedPhase!="staging" && recordedPhase!="committed" && recordedPhase!="rolled_back";
    if(rollBack){KillRecorded();Rollback();}
    Retire();
    return rollBack;
  }
  /// <summary>
  /// Free space must cover a 4 MiB margin, every new file, every current owned file, and twice the
  /// largest one for the temporaries. New files of 10 and 5 MB with 9 MB already installed need
  /// 4+15+9 = 28 MB plus 2*10, so 48 MB.
  /// </summary>
  static void Prepare(Package p,string zip) {
    long required=4194304,maxFile=0;
    foreach(var f in p.Files){required=checked(required+f.Size);maxFile=Math.Max(maxFile,f.Size);}
    var prior=new Dictionary<string,object>();
    // Missing files are recorded with size 0 and a hash of 64 zeros, so every owned name has an
    // entry Rollback can check.
    foreach(var n in Owned){var path=Path.Combine(Install,n);bool exists=File.Exists(path);long size=exists?new FileInfo(path).Length:0;required=checked(required+size);maxFile=Math.Max(maxFile,size);prior[n]=new Dictionary<string,object>{{"exists",exists},{"size",size},{"sha256",exists?HashFile(path):new string('0',64)}};}
    Require(new DriveInfo(Path.GetPathRoot(Install)).AvailableFreeSpace>=checked(required+maxFile*2L),"disk_space");
    // 16 random bytes give the 32 hex digits that Recover and Retire require.
    string token;using(var rng=new RNGCryptoServiceProvider()){var r=new byte[16];rng.GetBytes(r);token=Hex(r);}
    // The literal phase is overwritten, so the first saved phase is staging. A crash while staging
    // leaves the install untouched and is only retired.
    Journal=new Dictionary<string,object>{{"schema",1},{"phase","prepared"},{"token",token},{"envelope",p.Envelope},{"prior",prior},{"child_pid",0},{"child_start","0"}};SaveJournal("staging");
    string stage=Path.Combine(Tx,"stage"),backup=Path.Combine(Tx,"backup");Safe(stage);Safe(backup);Directory.CreateDirectory(stage);Directory.CreateDirectory(backup);
    Archive(p,zip,stage);
    // Backups are taken only after the archive is fully staged and verified.
    foreach(var n in Owned){var m=Obj(prior[n]);if((bool)m["exists"])CopyVerified(Path.Combine(Install,n),Path.Combine(backup,n),Num(m["size"]),Str(m["sha256"]));}
    SaveJournal("prepared");Log("prepared");
  }
  /// <summary>
  /// Plain start outside any job, used to bring a launcher back after rollback; callers dispose the
  /// Process at once.
  /// </summary>
  static Process Launch(string arguments) {
    return Process.Start(new ProcessStartInfo(Path.Combine(Install,"Torlazo.exe"),arguments){WorkingDirectory=Install,UseShellExecute=false});
  }
  /// <summary>
  /// Starts the new launcher with the token, then polls every 100 ms for up to 60 s for it to write
  /// ready-&lt;token&gt;.json under UserData. Returns true only if the file's version, sequence and
  /// pid match this package and child. The pid and start ticks are journaled before the wait so
  /// recovery can find the child.
  /// </summary>
  static bool Ack(Package p) {
    var dir=Path.Combine(UserData,"updates","launcher");Safe(dir);Directory.CreateDirectory(dir);
    var file=Path.Combine(dir,"ready-"+Str(Journal["token"])+".json");Safe(file);Require(!File.Exists(file),"ack_collision");
    Spawned=LaunchGuarded("-- --launcher-update-token="+Str(Journal["token"]));
    Require(Spawned!=null,"launch_failed");
    Journal["child_pid"]=Spawned.Id;Journal["child_start"]=Spawned.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);SaveJournal("awaiting_ack");
    var watch=Stopwatch.StartNew();
    while(watch.ElapsedMilliseconds<60000){
      // If the child exits before acknowledging, the update counts as failed.
      if(Spawned.HasExited)return false;
      // A partly written or malformed file is ignored and read again on the next poll; only a
      // reparse point aborts.
      if(File.Exists(file))try{
        var ack=Parse(ReadBounded(file,4096));Fields(ack,"version","sequence","pid");
        if(Str(ack["version"])==p.Version && Num(ack["sequence"])==p.Sequence && Num(ack["pid"])==Spawned.Id)return true;
      }catch(Fault e){if(e.Code=="reparse_path")throw;}catch(IOException){}catch(ArgumentException){}
      Thread.Sleep(100);
    }
    return false;
  }
  /// <summary>
  /// Expects either --verify manifest archive install, or --apply manifest archive install
  /// parentPid userData.
  /// </summary>
  static int Run(string[] args) {
    Require((args.Length==4&&args[0]=="--verify")||(args.Length==6&&args[0]=="--apply"),"usage");
    bool apply=args[0]=="--apply";
    Install=Path.GetFullPath(args[3]).TrimEnd(Path.DirectorySeparatorChar);Tx=Path.Combine(Install,".torlazo-update");
    CurrentSequence=long.Parse(Resource("LauncherSequence.txt"),CultureInfo.InvariantCulture);
    Require(CurrentSequence>=0 && CurrentSequence<=MaxInteger,"invalid_build_sequence");
    Key=new RSACryptoServiceProvider();Key.PersistKeyInCsp=false;Key.FromXmlString(Resource("LauncherPublicKey.xml"));
    Require(Key.KeySize==4096,"invalid_build_key");
    InstallCheck();
    // Hashing the upper-cased path gives one mutex per install regardless of letter case, and the
    // Local prefix scopes it to the session.
    string mutexName="Local\\TorlazoLauncherUpdate_"+Digest(Encoding.UTF8.GetBytes(Install.ToUpperInvariant()));
    using(var mutex=new Mutex(false,mutexName)){
      bool owned=false;
      // An abandoned mutex is taken as owned; any journal left by its holder is handled by
      // Recover.
      try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}Require(owned,"update_busy");
    // Verify refuses while a journal exists, and demands a newer sequence at once since no
    // recovery runs in this mode.
    if(!apply){Require(!File.Exists(Path.Combine(Tx,"journal.json")),"pending_transaction");var p=Manifest(ReadBounded(args[1],131072),true);Archive(p,args[2],null);Result("verified",true);return 0;}
    // Owned includes Torlazo.Update.exe and the apply loop may replace it, so the helper must run
    // from a copy outside Install.
    string copiedFrom=Assembly.GetExecutingAssembly().Location;Require(!copiedFrom.StartsWith(Install+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"copy_helper_outside_install");
    // parentId is parsed and UserData is checked for reparse points before any waiting.
    int parentId;Require(int.TryParse(args[4],out parentId),"invalid_parent");UserData=Path.GetFullPath(args[5]);Safe(UserData);
    var parent=Parent(parentId);
    try{
    // The manifest and archive are checked before waiting, with newer false because Recover must
    // run first.
    var p=Manifest(ReadBounded(args[1],131072),false);Archive(p,args[2],null);
    // Waits up to 2 minutes for the parent launcher to exit.
    if(parent!=null)Require(parent.WaitForExit(120000),"parent_timeout");
    // InstallCheck runs again because the install may have changed during the wait; from here on,
    // Mutating turns on logging.
    InstallCheck();Directory.CreateDirectory(Tx);Mutating=true;
    bool restarted=Recover();
    // If recovery restored the old files, that launcher is restarted before not_newer is reported.
    if(p.Sequence<=CurrentSequence) { if(restarted) using(var replacement=Launch("")){} throw new Fault("not_newer"); }
    // The phase becomes applying before the first owned file is replaced.
    Prepare(p,args[2]);SaveJournal("applying");
    try{
      // Each staged file is copied to replace.bin and verified again, then swapped into place.
      foreach(var f in p.Files){var temporary=Path.Combine(Tx,"replace.bin");Safe(temporary);if(File.Exists(temporary))File.Delete(temporary);CopyVerified(Path.Combine(Tx,"stage",f.Name),temporary,f.Size,f.Hash);var destination=Path.Combine(Install,f.Name);Safe(destination);if(File.Exists(destination))File.Replace(temporary,destination,null);else File.Move(temporary,destination);}
      // Kill-on-close is cleared and committed is saved before the job handle closes, so the
      // acknowledged launcher keeps running.
      Require(Ack(p),"ack_failed");JobLimit(false);SaveJournal("committed");CloseChildJob();Result("committed",true);Spawned.Dispose();Spawned=null;return 0;
    }catch{
      // Any failure after applying began kills the new launcher, restores the backups and restarts
      // the previous launcher, then reports rolled_back or rollback_relaunch_failed.
      KillSpawned();Rollback();
      try{ using(var relaunch=Launch("")) {} }catch{Log("prior_relaunch_failed");throw new Fault("rollback_relaunch_failed");}
      throw new Fault("rolled_back");
    }
    }finally{if(parent!=null)parent.Dispose();}
    }finally{if(owned)mutex.ReleaseMutex();}
    }
  }
  /// <summary>
  /// Exit status is 0 on success, 1 for a Fault and 2 for any other exception; the finally block
  /// closes a job still marked kill-on-close.
  /// </summary>
  public static int Main(string[] args) {
    try { return Run(args); }
    catch(Fault f) { Result(f.Code,false); return 1; }
    catch { Result("operation_failed_recovery_retained",false); return 2; }
    finally { CloseChildJob(); if(Key!=null)Key.Dispose(); }
  }

  /// <summary>
  /// A strict syntax pass over the raw JSON. Duplicate keys in one object, raw control characters
  /// in strings, invalid escapes, numbers with leading zeros, depth over RecursionLimit and
  /// trailing content all fail.
  /// </summary>
  sealed class JsonGuard {
    readonly string S;int P,Depth;
    internal JsonGuard(string s) { S=s; }
    void White() { while(P<S.Length && " \t\r\n".IndexOf(S[P])>=0)P++; }
    void Take(char c) { White(); Require(P<S.Length && S[P++]==c,"invalid_json"); }
    /// <summary>
    /// Returns the decoded string by handing the quoted slice to the serializer, so keys are
    /// compared after unescaping and an escaped spelling of a key counts as a duplicate.
    /// </summary>
    string Text() {
      White();int start=P;Take('"');
      while(P<S.Length){char c=S[P++];Require(c>=' ',"invalid_json");if(c=='"')return (string)Json.DeserializeObject(S.Substring(start,P-start));
        if(c=='\\') {Require(P<S.Length,"invalid_json");char e=S[P++];if(e=='u'){Require(P+4<=S.Length&&Regex.IsMatch(S.Substring(P,4),"^[0-9a-fA-F]{4}$"),"invalid_json");P+=4;}else Require("\"\\/bfnrt".IndexOf(e)>=0,"invalid_json");}}
      throw new Fault("invalid_json");
    }
    void Value() {
      // Depth counts nesting and is restored on the way out.
      White();Require(++Depth<=Json.RecursionLimit && P<S.Length,"invalid_json");char c=S[P];
      if(c=='{'){P++;White();var keys=new HashSet<string>(StringComparer.Ordinal);if(P<S.Length&&S[P]=='}')P++;else while(true){Require(keys.Add(Text()),"duplicate_json_key");Take(':');Value();White();Require(P<S.Length,"invalid_json");char n=S[P++];if(n=='}')break;Require(n==',',"invalid_json");}}
      else if(c=='['){P++;White();if(P<S.Length&&S[P]==']')P++;else while(true){Value();White();Require(P<S.Length,"invalid_json");char n=S[P++];if(n==']')break;Require(n==',',"invalid_json");}}
      else if(c=='"')Text();
      else { var m=Regex.Match(S.Substring(P),"^(?:true|false|null|-?(?:0|[1-9][0-9]*)(?:\\.[0-9]+)?(?:[eE][+-]?[0-9]+)?)");Require(m.Success,"invalid_json");P+=m.Length; }
      Depth--;
    }
    /// <summary>
    /// Only whitespace may follow the single top-level value.
    /// </summary>
    internal void Check() { Value();White();Require(P==S.Length,"invalid_json"); }
  }
}
