/*
 * Keeps a persistent local queue of product image-generation tasks and runs them against the
 * remote automation API. Route is the command entry point: it creates, edits, prioritizes, pauses,
 * retries and deletes tasks, and manages a reference-image library. A background thread in Run
 * picks the next task with Next and analyzes it. For each pending job it uploads the source
 * images, polls the delivery, downloads the result resumably and checks its SHA-256. It then
 * writes the file into the product folder and acknowledges it to the server. All mutable state is
 * shared between Route callers, the worker and thread-pool analysis, and is guarded by sync; Save
 * rewrites the whole state file after each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class AutomationEngine {
  /// <summary>
  /// Marker type for transfer problems during a result download; RecoverableNetwork treats it as
  /// recoverable, so the task is requeued with backoff and the partial bytes are kept.
  /// </summary>
  private sealed class DownloadInterrupted : IOException {
    public DownloadInterrupted(string message, Exception cause = null) : base(message, cause) {}
  }
  /// <summary>
  /// Every file SaveOutput writes starts with this prefix, followed by a three-digit position and a
  /// hyphen, which is the pattern IsGeneratedOutput tests for.
  /// </summary>
  private const string GeneratedOutputPrefix = "【自动出图】";
  /// <summary>
  /// Single lock for every field below and for every task and job dictionary; AnalyzeTask also uses
  /// it with Monitor.Wait and PulseAll.
  /// </summary>
  private readonly object sync = new object();
  /// <summary>
  /// The limit is set to 64,000,000 characters so that the whole queue state and large request
  /// bodies can be serialized and parsed.
  /// </summary>
  private readonly JavaScriptSerializer json = new JavaScriptSerializer {MaxJsonLength=64000000};
  /// <summary>
  /// root, origin and resolve are callbacks evaluated at each use, so their values can change
  /// between calls; tasks record root and origin when they are enqueued and compare against them
  /// later.
  /// </summary>
  private readonly Func<string> root;
  private readonly Func<string> origin;
  private readonly Func<string,string> resolve;
  private readonly string stateFile;
  /// <summary>
  /// Each task is a loosely typed dictionary (id, userId, root, origin, state, jobs, config and
  /// more); task states seen here include waiting, queued, scheduled, running, paused, preparing,
  /// preparation_failed, completed, incomplete and deleted.
  /// </summary>
  private List<Dictionary<string,object>> tasks = new List<Dictionary<string,object>>();
  /// <summary>
  /// Reference images added through /v2/library/add, each tagged with the root and account that
  /// added it.
  /// </summary>
  private List<Dictionary<string,object>> library = new List<Dictionary<string,object>>();
  /// <summary>
  /// The full Authorization header value; Save stores it encrypted with DPAPI for the current
  /// Windows user.
  /// </summary>
  private string auth = "";
  private string userId = "";
  /// <summary>
  /// Global queue pause: while true the worker takes no new task.
  /// </summary>
  private bool paused = false;
  /// <summary>
  /// Comes from the capabilities reply in /v2/configure and is not persisted, so after a restart
  /// scheduling is refused until the account connects again.
  /// </summary>
  private bool scheduleAllowed = false;
  /// <summary>
  /// Set by PrepareUpdate; while true the worker takes no new task, and only CancelUpdate clears
  /// it.
  /// </summary>
  private bool updateLease = false;
  /// <summary>
  /// True from the moment the worker marks a task running until its finally block, including while
  /// it is analyzing, uploading and downloading.
  /// </summary>
  private bool workerBusy = false;
  private Thread worker;
  /// <summary>
  /// The job whose upload is in flight; its deliveryId is still empty during the upload, so the
  /// delete and edit checks exclude it by reference instead.
  /// </summary>
  private Dictionary<string,object> submittingJob;
  /// <summary>
  /// Takes the root, origin and file-id resolver callbacks, plus an optional state directory.
  /// </summary>
  public AutomationEngine(Func<string> r, Func<string> o, Func<string,string> f, string stateDirectory = null){
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    root=r;origin=o;resolve=f;
    // The state directory is chosen in this order: the argument, then the environment variable,
    // then a fixed folder on drive D if that drive exists, else a folder under
    // LocalApplicationData.
    string dir=stateDirectory??Environment.GetEnvironmentVariable("CERAMIC_ASSISTANT_TEST_STATE")
      ??(Directory.Exists("D:\\")?"D:\\CodexData\\cache\\ceramic-local-assistant":Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CeramicAssistant"));
    // Load runs before the worker starts, so the first Next already sees the recovered and
    // migrated tasks.
    Directory.CreateDirectory(dir);stateFile=Path.Combine(dir,"queue-v2.json");Load();
    // A background thread does not keep the process alive on exit.
    worker=new Thread(Run){IsBackground=true};worker.Start();
  }
  /// <summary>
  /// The lease is set even when false is returned, so the worker cannot take another task after the
  /// current one; true means the worker is idle and state has just been flushed. The caller must
  /// call CancelUpdate to resume work.
  /// </summary>
  public bool PrepareUpdate(){lock(sync){updateLease=true;if(workerBusy)return false;Save();return true;}}
  public void CancelUpdate(){lock(sync)updateLease=false;}
  /// <summary>
  /// Returns the fallback for a missing key or a null value, and otherwise Convert.ToString, so a
  /// JSON true becomes "True"; that is why boolean flags are compared after ToLowerInvariant.
  /// </summary>
  private static string S(IDictionary<string,object> d,string k,string fallback=""){object v;return d.TryGetValue(k,out v)&&v!=null?Convert.ToString(v):fallback;}
  /// <summary>
  /// Only object[] counts as an array, which is what JavaScriptSerializer produces for JSON arrays;
  /// anything else gives an empty array.
  /// </summary>
  private static object[] A(IDictionary<string,object> d,string k){object v;return d.TryGetValue(k,out v)?v as object[]??new object[0]:new object[0];}
  /// <summary>
  /// A non-dictionary value, including null, becomes a new empty dictionary that belongs to
  /// nothing, so writes to it are not stored anywhere.
  /// </summary>
  private static Dictionary<string,object> D(object o){return o as Dictionary<string,object>??new Dictionary<string,object>();}
  /// <summary>
  /// Returns the SHA-256 as 64 lowercase hex characters, the form compared against job and server
  /// digests.
  /// </summary>
  private static string Sha(byte[] b){using(var s=SHA256.Create())return BitConverter.ToString(s.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Replaces invalid file-name characters with underscores, trims spaces and trailing dots, then
  /// cuts to at most 100 characters; for example "a/b. " becomes "a_b".
  /// </summary>
  private static string SafeName(string name){foreach(var ch in Path.GetInvalidFileNameChars())name=name.Replace(ch,'_');return name.Trim().TrimEnd('.').Substring(0,Math.Min(name.Trim().TrimEnd('.').Length,100));}
  /// <summary>
  /// Callers hold sync. An empty userId never matches, so no task is owned before an account
  /// connects; the task must also come from the current origin, compared case-insensitively.
  /// </summary>
  private Dictionary<string,object> OwnedTask(string id){
    var task=tasks.FirstOrDefault(x=>S(x,"id","")==id&&userId!=""&&S(x,"userId","")==userId);
    if(task==null)throw new Exception("任务不属于当前账号");
    if(!string.Equals(S(task,"origin",""),origin(),StringComparison.OrdinalIgnoreCase))throw new Exception("请从保存此任务的网站或桌面版打开");
    return task;
  }
  /// <summary>
  /// Makes the path absolute and drops trailing separators, so "X\dir\" and "X\dir" compare equal.
  /// </summary>
  private static string NormalizedRoot(string path){return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);}
  /// <summary>
  /// Used before operations that write files or resolve new source files: the currently selected
  /// root must be the one the task was created under.
  /// </summary>
  private void RequireTaskRoot(Dictionary<string,object> task){
    if(!string.Equals(NormalizedRoot(S(task,"root","")),NormalizedRoot(root()),StringComparison.OrdinalIgnoreCase))throw new Exception("请先切回任务原目录："+S(task,"root",""));
  }
  /// <summary>
  /// Matches on the file name only, for example a name that starts with the prefix and then "007-".
  /// </summary>
  internal static bool IsGeneratedOutput(string path){return Regex.IsMatch(Path.GetFileName(path),"^"+GeneratedOutputPrefix+"[0-9]{3,}-");}
  /// <summary>
  /// An explicit outputType or type wins. Otherwise fixed name prefixes decide; for example a name
  /// starting with the main-image prefix and a size such as 800x800 gives "main". Failing both, a
  /// job with exactly one fileId equal to a SKU id in the task config counts as "sku", and anything
  /// else gives "".
  /// </summary>
  private static string OutputType(Dictionary<string,object> task,Dictionary<string,object> job){
    var type=S(job,"outputType",S(job,"type",""));
    switch(type){case "main":case "sku":case "white":case "transparent":case "detail":return type;}
    var name=S(job,"name","").Trim();
    if(Regex.IsMatch(name,"^主图-\\d+[x×]\\d+"))return "main";
    if(Regex.IsMatch(name,"^白底图(?:$|[-_\\s]|\\d)"))return "white";
    if(Regex.IsMatch(name,"^透明(?:底)?图(?:$|[-_\\s]|\\d)"))return "transparent";
    if(Regex.IsMatch(name,"^详情(?:图)?(?:$|[-_\\s]|\\d)"))return "detail";
    if(Regex.IsMatch(name,"^SKU图(?:$|[-_\\s]|\\d)",RegexOptions.IgnoreCase))return "sku";
    // Databases created before outputType existed can still be recognized from
    // their unique recorded SKU id; coincidence with the global target is not enough.
    var skuIds=A(job,"fileIds");
    // Requires exactly one recorded file id, and it must equal the id of one of the config's SKU
    // entries.
    if(skuIds.Length==1&&A(D(task["config"]),"skus").Any(sku=>S(D(sku),"id","")==Convert.ToString(skuIds[0])))return "sku";
    return "";
  }
  /// <summary>
  /// Maps the output type to a subfolder name. Main images are split by the recorded outputWidth
  /// and outputHeight, or by the size parsed from the name when those are missing or not positive.
  /// For example 800x800 gives the 1-1 folder and 750x1000 gives the 3-4 folder (750*4 = 1000*3);
  /// other sizes, or no usable size, give the plain main folder.
  /// </summary>
  private static string OutputDirectory(Dictionary<string,object> task,Dictionary<string,object> job){
    switch(OutputType(task,job)){
      case "sku":return "SKU图";case "white":return "白底图";
      case "transparent":return "透明图";case "detail":return "详情图";
      case "main":
        int recordedWidth,recordedHeight;
        if(!int.TryParse(S(job,"outputWidth",""),out recordedWidth)||!int.TryParse(S(job,"outputHeight",""),out recordedHeight)||recordedWidth<=0||recordedHeight<=0){
          var size=Regex.Match(S(job,"name",""),"^主图-(\\d+)[x×](\\d+)");
          if(!size.Success||!int.TryParse(size.Groups[1].Value,out recordedWidth)||!int.TryParse(size.Groups[2].Value,out recordedHeight)||recordedWidth<=0||recordedHeight<=0)return"主图";
        }
        if(recordedWidth==recordedHeight)return"主图1-1";
        // The multiplication is done in long so that large dimensions cannot overflow int.
        if(recordedWidth*4L==recordedHeight*3L)return"主图3-4";
        return"主图";
    }
    return "其他图片";
  }
  /// <summary>
  /// Puts a verified download into the product folder and returns its path. If the job already
  /// points to a file inside the root with the same hash, that file is reused. Otherwise the bytes
  /// are written to a .part beside the target, hashed again and renamed, so a file with the final
  /// name always has complete content.
  /// </summary>
  private string SaveOutput(Dictionary<string,object> task,Dictionary<string,object> job,int index,byte[] data,string checksum){
    var product=S(task,"productPath","");
    var rootPath=S(task,"root","");
    var existing=S(job,"localPath","");
    // The recorded path is checked against the task root before it is read, and a file whose hash
    // differs is not reused.
    if(existing!=""){ValidatePathInRoot(rootPath,existing);if(File.Exists(existing)&&Sha(File.ReadAllBytes(existing))==checksum)return existing;}
    var folder=Path.Combine(product,OutputDirectory(task,job));
    ValidatePathInRoot(rootPath,folder);Directory.CreateDirectory(folder);
    Guid deliveryId;
    // The file name embeds the job's requestKey GUID in "N" form (32 hex digits), so each request
    // produces its own file name; a job without a valid key cannot be saved.
    if(!Guid.TryParse(S(job,"requestKey",""),out deliveryId))throw new Exception("缺少有效的出图编号");
    var jobName=SafeName(S(job,"name","图片"));
    // The job part of the name is capped at 60 characters, after SafeName has already capped it at
    // 100.
    if(jobName.Length>60)jobName=jobName.Substring(0,60);
    // Checks the first four bytes of the PNG signature; only transparent outputs with PNG data get
    // .png, and every other case uses .jpg.
    bool png=OutputType(task,job)=="transparent"&&data.Length>=8&&data[0]==137&&data[1]==80&&data[2]==78&&data[3]==71;
    // Index 0 becomes "001"; regenerated jobs get an extra marker before the GUID.
    var baseName=GeneratedOutputPrefix+(index+1).ToString("D3")+"-"+jobName+(job.ContainsKey("regenerated")?"-重生成-":"-")+deliveryId.ToString("N");
    var target=Path.Combine(folder,baseName+(png?".png":".jpg"));
    ValidatePathInRoot(rootPath,target);
    // An existing target is not overwritten; the check after this block then accepts it only if
    // its content matches the checksum.
    if(!File.Exists(target)){
      var partial=target+".part";
      ValidatePathInRoot(rootPath,partial);
      File.WriteAllBytes(partial,data);
      // A mismatch leaves the .part on disk and throws, so the job is not marked done and the
      // server delivery is not acknowledged.
      if(Sha(File.ReadAllBytes(partial))!=checksum)throw new Exception("本地落盘校验失败，服务器文件保留");
      File.Move(partial,target);
    }
    if(Sha(File.ReadAllBytes(target))!=checksum)throw new Exception("目标文件内容不同，原有文件和服务器文件均已保留");
    return target;
  }
  /// <summary>
  /// Finds a done job's file. The recorded path is returned if it still exists. Otherwise up to
  /// 3000 files with the same extension under the product folder are hashed, and the first exact
  /// SHA match is stored as the new localPath and saved. Returns "" when nothing matches. Callers
  /// hold sync.
  /// </summary>
  private string RecoverImage(Dictionary<string,object> task,Dictionary<string,object> job){
    var recorded=S(job,"localPath","");if(recorded!=""&&File.Exists(recorded)){ValidatePathInRoot(S(task,"root",""),recorded);return recorded;}
    var folder=S(task,"productPath","");if(folder==""||!Directory.Exists(folder)||S(job,"sha256","")=="")return "";
    // allowRoot is true because the product folder may be the root itself.
    ValidatePathInRoot(S(task,"root",""),folder,true);
    // When no path is recorded the extension is empty, so only .jpg files are searched.
    var ext=Path.GetExtension(recorded);if(ext!=".png"&&ext!=".jpg")ext=".jpg";
    // Bound startup and preview cost; only an exact SHA match is relinked.
    foreach(var file in Directory.EnumerateFiles(folder,"*"+ext,SearchOption.AllDirectories).Take(3000)){
      ValidatePathInRoot(S(task,"root",""),file);
      if(Sha(File.ReadAllBytes(file))!=S(job,"sha256",""))continue;
      // Relinking changes the job in place and persists it, so later previews skip the scan.
      job["localPath"]=file;Save();return file;
    }
    return "";
  }
  /// <summary>
  /// Any failure while reading state leaves the queue paused, so nothing starts automatically from
  /// a file that could not be read, and keeps a copy of that file as queue-v2.json.bad, since the
  /// next save replaces it.
  /// </summary>
  private void Load(){try{if(File.Exists(stateFile)){var d=D(json.DeserializeObject(File.ReadAllText(stateFile,Encoding.UTF8)));tasks=A(d,"tasks").Select(x=>D(x)).ToList();library=A(d,"library").Select(x=>D(x)).ToList();userId=S(d,"userId","");paused=d.ContainsKey("paused")&&Convert.ToBoolean(d["paused"]);var e=S(d,"auth","");if(e!="")auth=Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(e),null,DataProtectionScope.CurrentUser));
    // The queue is explicit now. Recover volatile/old unexecuted tasks as
    // waiting instead of starting them automatically.
    bool migrateExplicitQueue=S(d,"queueMode","")!="explicit";foreach(var rec in tasks){rec["analyzing"]="";var s=S(rec,"state","");if(s=="preparing"){rec.Remove("preparationLeaseUntil");rec.Remove("preparationOwner");rec.Remove("preparationProgress");}else if(s=="running"||migrateExplicitQueue&&s=="queued"&&HasStarted(rec))rec["state"]="paused";else if(migrateExplicitQueue&&s=="queued")rec["state"]="waiting";else if(S(rec,"reviewPending","")=="1"&&s=="scheduled")rec["state"]="paused";
      // Final fix-up of the migration: a queued or paused task with no pending job is closed as
      // incomplete if any job failed, else as completed. For example, a paused task whose jobs are
      // done and failed becomes incomplete.
      if((S(rec,"state","")=="queued"||S(rec,"state","")=="paused")&&!HasPending(rec))rec["state"]=A(rec,"jobs").Any(x=>S(D(x),"state","")=="failed")?"incomplete":"completed";}}}catch{paused=true;if(File.Exists(stateFile))File.Copy(stateFile,stateFile+".bad",true);}}
  /// <summary>
  /// Writes the whole state as BOM-less UTF-8 to a .tmp file, then swaps it in with File.Replace,
  /// or File.Move on first save, so the file holds either the old or the new content. queueMode
  /// "explicit" stops the next Load from migrating queued tasks again.
  /// </summary>
  private void Save(){var d=new Dictionary<string,object>{{"queueMode","explicit"},{"paused",paused},{"tasks",tasks.ToArray()},{"library",library.ToArray()},{"userId",userId},{"auth",auth==""?"":Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(auth),null,DataProtectionScope.CurrentUser))}};var tmp=stateFile+".tmp";File.WriteAllText(tmp,json.Serialize(d),new UTF8Encoding(false));if(File.Exists(stateFile))File.Replace(tmp,stateFile,null);else File.Move(tmp,stateFile);}
  /// <summary>
  /// Dispatches one local command by route and method and returns an anonymous result object, or
  /// null for an unknown route. Failures are thrown as exceptions whose messages are meant for the
  /// user. An empty body, or a JSON body that is not an object, becomes an empty dictionary.
  /// </summary>
  public object Route(string method,string route,string body){
    var data=body==""?new Dictionary<string,object>():D(json.DeserializeObject(body));
    // The capabilities call runs outside the lock with the new header, so a rejected login changes
    // nothing locally.
    if(route=="/v2/configure"&&method=="POST"){var a=S(data,"authorization","");if(!a.StartsWith("Bearer "))throw new Exception("需要登录网站后连接");
        var caps=Remote("GET","/api/automation/capabilities",null,"application/json",a);
        var account=S(caps,"userId","");if(account=="")throw new Exception("服务器未返回有效账号，请重新登录");
        // A different account can connect only while the worker is idle, and connecting it sets
        // the global pause; reconnecting the same account leaves paused unchanged.
        lock(sync){if(userId!=""&&userId!=account){if(workerBusy)throw new Exception("上一账号仍有商品正在执行，请稍后重新连接");paused=true;}auth=a;userId=account;scheduleAllowed=caps.ContainsKey("scheduled")&&Convert.ToBoolean(caps["scheduled"]);Save();}
        return caps;}
    // Lists library items for the current root (exact string match) and account; the stored file
    // path is not returned.
    if(route=="/v2/library"&&method=="GET")lock(sync)return new{items=library.Where(x=>S(x,"root","")==root()&&S(x,"userId","")==userId).Select(x=>new{id=S(x,"id",""),name=S(x,"name",""),kind=S(x,"kind",""),text=S(x,"text","")}).ToArray()};
    // The image is decoded, limited to 20,000,000 bytes, restricted by extension and written to a
    // library folder under the root, named by a new id, before the lock is taken. Only the record
    // insert and Save happen under sync.
    if(route=="/v2/library/add"&&method=="POST"){var bytes=Convert.FromBase64String(S(data,"base64",""));if(bytes.Length>20000000)throw new Exception("资料图最大20MB");var ext=S(data,"extension","").ToLowerInvariant();if(ext!=".png"&&ext!=".jpg"&&ext!=".jpeg"&&ext!=".webp")throw new Exception("只支持图片");var folder=Path.Combine(root(),"【自动执行资料】");ValidatePath(folder);Directory.CreateDirectory(folder);var id="library-"+Guid.NewGuid().ToString("N");var p=Path.Combine(folder,id+ext);ValidatePath(p);File.WriteAllBytes(p,bytes);var rec=new Dictionary<string,object>{{"id",id},{"path",p},{"root",root()},{"userId",userId},{"name",S(data,"name","")},{"kind",S(data,"kind","")},{"text",S(data,"text","")}};lock(sync){library.Add(rec);Save();}return new{id=id,name=S(data,"name",""),kind=S(data,"kind","")};}
    // Marks pending jobs that were never submitted as deleted. In mode "all" this covers every
    // such job and a count of zero is fine; a single index that is not deletable throws.
    if(route=="/v2/delete-pending"&&method=="POST"){
      lock(sync){var t=OwnedTask(S(data,"id",""));var jobs=A(t,"jobs").Select(x=>D(x)).ToArray();
        bool all=S(data,"mode","")=="all";int one;
        // An index that does not parse is rejected here; an index out of range matches nothing in
        // the loop, so it fails at the count check below.
        if(!int.TryParse(S(data,"index",""),out one)&&!all)throw new Exception("图片不存在");
        int count=0;
        for(int i=0;i<jobs.Length;i++){var j=jobs[i];if((all||i==one)&&S(j,"state","")=="pending"&&S(j,"deliveryId","")==""&&!ReferenceEquals(j,submittingJob)){j["state"]="deleted";count++;}}
        if(!all&&count==0)throw new Exception("图片已开始生成或已移除");
        // If the worker is not on the task and nothing is pending any more, the task is closed
        // now. For example, jobs done, failed and deleted give incomplete.
        if(S(t,"state","")!="running"&&!jobs.Any(j=>S(j,"state","")=="pending")){t["state"]=jobs.Any(j=>S(j,"state","")=="failed")?"incomplete":"completed";t["error"]="";t["completedAt"]=DateTime.UtcNow.ToString("o");}
        Save();return new{ok=true,count=count};}
    }
    // Clears success history: every index must exist and be done or already deleted. Done entries
    // are replaced with a bare deleted marker, which drops their localPath and hash; image files
    // are not touched. Already-deleted selections count for nothing.
    if(route=="/v2/clear-success-records"&&method=="POST"){
      lock(sync){var t=OwnedTask(S(data,"id",""));var jobs=A(t,"jobs");var selected=new HashSet<int>();
        foreach(var value in A(data,"indices")){int index;
          if(!int.TryParse(Convert.ToString(value),out index)||index<0||index>=jobs.Length)throw new Exception("成功记录不存在");
          var state=S(D(jobs[index]),"state","");if(state!="done"&&state!="deleted")throw new Exception("只能清除已成功的记录");
          selected.Add(index);
        }
        if(selected.Count==0)throw new Exception("请选择要清除的成功记录");
        // The original job objects are kept so the rollback can put them back if saving fails.
        var includedDone=selected.Where(index=>S(D(jobs[index]),"state","")=="done").ToDictionary(index=>index,index=>jobs[index]);
        if(includedDone.Count==0)return new{ok=true,count=0};
        foreach(var index in includedDone.Keys)jobs[index]=new Dictionary<string,object>{{"state","deleted"}};UpdateResultCounts(t);
        try{Save();}catch{
          // This command only removes history markers. It never deletes an
          // image file. If the marker cannot be persisted, restore the visible
          // queue rather than reporting a deletion that will reappear.
          foreach(var item in includedDone)jobs[item.Key]=item.Value;UpdateResultCounts(t);throw;
        }
        return new{ok=true,count=includedDone.Count};}
    }
    // Retry, preview and image deletion share the owned-task lookup; a parsable index means a
    // single image.
    if((route=="/v2/retry"||route=="/v2/preview"||route=="/v2/delete-image")&&method=="POST"){
      lock(sync){var t=OwnedTask(S(data,"id",""));var jobs=A(t,"jobs");int index;bool single=int.TryParse(S(data,"index",""),out index);
        if(route=="/v2/delete-image"){
          if(!single||index<0||index>=jobs.Length)throw new Exception("图片不存在");
          var job=D(jobs[index]);
          // Deleting an already deleted image succeeds again without any change.
          if(S(job,"state","")=="deleted")return new{ok=true};
          if(S(job,"state","")!="done"&&S(job,"state","")!="failed")throw new Exception("只能删除已完成或失败图片");
          // The file is deleted only after it is confirmed to be inside the task's root; the job
          // then loses its localPath.
          var file=S(job,"localPath","");if(file!=""){ValidatePathInRoot(S(t,"root",""),file);if(File.Exists(file))File.Delete(file);}
          job["state"]="deleted";job["localPath"]="";Save();return new{ok=true};
        }
        if(route=="/v2/preview"){
          if(!single||index<0||index>=jobs.Length)throw new Exception("图片不存在");
          var job=D(jobs[index]);
          // Only done jobs are previewed; RecoverImage may relink a moved file and save. A job
          // with no findable file returns an empty dataUrl.
          var path=S(job,"state","")=="done"?RecoverImage(t,job):"";
          if(path=="")return new{ok=true,dataUrl=""};
          // Files over 5,000,000 bytes are refused rather than being inlined as a base64 data URL.
          var bytes=File.ReadAllBytes(path);if(bytes.Length>5000000)throw new Exception("图片过大，请打开文件夹查看");
          var mime=Path.GetExtension(path).Equals(".png",StringComparison.OrdinalIgnoreCase)?"image/png":"image/jpeg";
          return new{dataUrl="data:"+mime+";base64,"+Convert.ToBase64String(bytes)};
        }
        // From here the route is retry: single index, or every failed job when no index is given.
        RequireTaskRoot(t);
        var key=S(data,"operationKey","");Guid operation;if(!Guid.TryParse(key,out operation))throw new Exception("缺少操作编号");
        // The operationKey must be a GUID. If any task of this account already carries the same
        // key, the request is treated as a repeat and succeeds without change. Each task keeps
        // only its latest key.
        if(tasks.Any(x=>S(x,"operationKey","")==key&&S(x,"userId","")==userId))return new{ok=true};
        if(paused||S(t,"state","")=="paused"||S(t,"state","")=="waiting")throw new Exception("请先完成或继续原任务，再对已出图结果重新生成");
        // With an index only that job is targeted; without one every failed job is.
        var targets=jobs.Select((x,i)=>new{job=D(x),index=i}).Where(x=>single?x.index==index:S(x.job,"state","")=="failed").ToArray();
        if(targets.Length==0)throw new Exception("没有可重新生成的图片");
        if(targets.Any(x=>S(x.job,"state","")!="done"&&S(x.job,"state","")!="failed"))throw new Exception("图片仍在处理中，请勿重复提交");
        var output=jobs.ToList();
        // Each replacement is a deep copy made by a JSON round trip, so the original job
        // dictionary is left unchanged. The source paths are copied rather than resolved again.
        foreach(var target in targets){var replacement=D(json.DeserializeObject(json.Serialize(target.job)));
          // The first originalIndex is kept across regenerations; for example a copy at position 5
          // made from job 2 keeps "2", which Submit sends as jobIndex.
          replacement["originalIndex"]=S(replacement,"originalIndex",target.index.ToString());
          // A new requestKey and an empty deliveryId make the server treat this as a new request
          // instead of returning the old result.
          replacement["requestKey"]=Guid.NewGuid().ToString();replacement["deliveryId"]="";replacement["state"]="pending";
          replacement["error"]="";replacement["localPath"]="";replacement["sha256"]="";replacement["retries"]=0;replacement["regenerated"]=true;
          // Revision text applies only to a single-image retry and is cut to 2000 characters.
          if(single&&S(data,"instruction","").Trim()!="")replacement["revision"]=S(data,"instruction","").Substring(0,Math.Min(2000,S(data,"instruction","").Length));
          // Preserve a complete successful image. Failed entries in the same
          // original batch are replaced in place to keep the queue easy to read.
          if(S(target.job,"state","")=="done")output.Add(replacement);else output[target.index]=replacement;}
        // A running task keeps its state. The worker's loop still holds the earlier jobs array;
        // when it finishes it reads t["jobs"] again, finds pending jobs and sets the task back to
        // queued.
        t["jobs"]=output.ToArray();t["operationKey"]=key;if(S(t,"state","")!="running")t["state"]="queued";t["scheduledAt"]="";t["completedAt"]="";Save();
        return new{ok=true};}
    }
    // The folder is chosen and checked under the lock, while Explorer is started after the lock is
    // released.
    if(route=="/v2/open-folder"&&method=="POST"){
      Dictionary<string,object> task;string folder;
      lock(sync){task=OwnedTask(S(data,"id",""));var jobs=A(task,"jobs");
        // Any non-empty index means a single image, and it must parse and be in range.
        bool single=S(data,"index","")!="";int i=0;
        if(single&&(!int.TryParse(S(data,"index",""),out i)||i<0||i>=jobs.Length))throw new Exception("图片不存在");
        var selected=single?new object[]{jobs[i]}:jobs;
        var done=selected.Select(D).Where(job=>S(job,"state","")=="done").ToArray();
        // The first done job whose file can be found, possibly after RecoverImage relinks it by
        // hash.
        var first=done.FirstOrDefault(job=>RecoverImage(task,job)!="");
        if(first==null)throw new Exception("暂无已下载成功的图片");
        // Batch opening with generated images opens the product folder;
        // otherwise the folder of the first downloaded image is opened.
        folder=single||!done.Any(job=>IsGeneratedOutput(S(job,"localPath","")))?Path.GetDirectoryName(S(first,"localPath","")):S(task,"productPath","");
        ValidatePathInRoot(S(task,"root",""),folder,true);
        if(!Directory.Exists(folder))throw new Exception("本地文件夹不存在");
      }
      // The folder is quoted so that paths with spaces reach Explorer as one argument.
      Process.Start(new ProcessStartInfo("explorer.exe","\""+folder+"\""){UseShellExecute=true});
      return new{ok=true,folder=folder};
    }
    // Returns every task of this account whatever its root or origin, but canStart, canResume and
    // hasResumable consider only tasks in the current context that still have pending jobs. The
    // remaining fields are fixed capability flags.
    if(route=="/v2/queue"&&method=="GET")lock(sync){var scoped=tasks.Where(t=>MatchesContext(t)&&HasPending(t)).ToArray();return new{tasks=tasks.Where(t=>S(t,"userId","")==userId).ToArray(),paused=paused,explicitQueue=true,userScoped=true,canStart=!StartBlocked(scoped),canResume=!StartBlocked(scoped)&&scoped.Any(t=>S(t,"state","")=="waiting"),hasResumable=scoped.Any(Resumable),concurrency=2,connected=true,adaptiveAssistant=true,supportsPreparation=true,supportsEdit=true,supportsPriority=true,supportsRetry=true,supportsPreview=true,supportsDeleteImage=true,supportsClearSuccess=true};}
    // Adds one or more product tasks. With start=true exactly one entry and a GUID
    // startOperationKey are required, and a repeated key returns the task it created before.
    if(route=="/v2/enqueue"&&method=="POST")lock(sync){if(auth=="")throw new Exception("请先连接网站账号");
      var entries=A(data,"tasks");
      bool start=S(data,"start","").Equals("true",StringComparison.OrdinalIgnoreCase);
      var key=S(data,"startOperationKey","");Guid parsedStartKey;
      if(start&&(entries.Length!=1||!Guid.TryParse(key,out parsedStartKey)))throw new Exception("缺少有效的商品提交编号");
      if(start){
        var submitted=tasks.FirstOrDefault(t=>MatchesContext(t)&&S(t,"startOperationKey","")==key);
        if(submitted!=null)return new{ok=true,id=S(submitted,"id",""),state=S(submitted,"state",""),ready=true};
      }
      // Each selected product records its readable root, product folder and
      // server account at click time. Switching folders later no longer
      // changes or merges existing tasks.
      var one=entries.Length==1?D(entries[0]):null;
      // A prepared start stores the task with no jobs in the preparing state; /v2/prepare later
      // supplies the analyzed jobs.
      bool preparedFiles=start&&one.ContainsKey("preparation");
      // An unscheduled start also queues waiting tasks right away.
      bool startNow=start&&S(one,"scheduledAt","")=="";
      if(startNow){
        var scoped=tasks.Where(MatchesContext).ToArray();
        // Starting is refused while the queue is paused with resumable work in this context; that
        // work has to be resumed first.
        if(StartBlocked(scoped.Where(HasPending).ToArray()))throw new Exception("请先继续已暂停的任务");
        string selected=Path.GetFullPath(S(one,"productPath",""));ValidatePath(selected,true);
        // An unscheduled, still-active or preparing task for the same product folder (full path,
        // case-insensitive) is reused instead of adding a duplicate.
        var sameFolderTask=scoped.FirstOrDefault(t=>S(t,"scheduledAt","")==""&&
          (S(t,"state","")=="waiting"||S(t,"state","")=="queued"||S(t,"state","")=="running"||S(t,"state","")=="paused"||AwaitingPreparation(t))&&
          string.Equals(S(t,"productPath",""),selected,StringComparison.OrdinalIgnoreCase));
        if(sameFolderTask!=null){
          if(S(sameFolderTask,"state","")=="paused")throw new Exception("当前商品已暂停，请点击继续执行");
          // The reused task takes the start key only if it has none, so a repeat of this request
          // finds it through the idempotency check.
          if(S(sameFolderTask,"startOperationKey","")=="")sameFolderTask["startOperationKey"]=key;
          // Queues every waiting task in this context and clears the global pause.
          StartWaiting(scoped);Save();
          return new{ok=true,id=S(sameFolderTask,"id",""),state=S(sameFolderTask,"state",""),ready=true};
        }
      }
      // Schedules for all entries are checked before anything is added, so one bad or clashing
      // time rejects the whole batch.
      ValidateSchedules(entries,null);
      var output=new List<Dictionary<string,object>>();
      // Each product path is made absolute and must lie inside the current root, or be the root
      // itself.
      foreach(var entryObject in entries){var entry=D(entryObject);string productPath=Path.GetFullPath(S(entry,"productPath",""));ValidatePath(productPath,true);var jobs=A(entry,"jobs");
        // A prepared entry must come without jobs and with a plannedCount of at least 1.
        // previewSource goes through ResolveFile only so that an unresolvable or foreign id fails
        // the enqueue.
        if(preparedFiles){int singlePlanned;if(jobs.Length!=0||!int.TryParse(S(entry,"plannedCount",""),out singlePlanned)||singlePlanned<1)throw new Exception("请重新读取商品并选择需要生成的图片");ResolveFile(S(entry,"previewSource",""));}
        else {if(jobs.Length==0)throw new Exception("请重新读取商品并选择需要生成的图片");InitializeJobs(jobs);}
        // The request's entry dictionary itself becomes the stored task, with fields the caller
        // sent kept. order holds creation ticks, which break ties in Next.
        entry["productPath"]=productPath;entry["id"]=Guid.NewGuid().ToString();entry["state"]=preparedFiles?"preparing":S(entry,"scheduledAt","")==""?"waiting":"scheduled";entry["userId"]=userId;entry["root"]=root();entry["origin"]=origin();entry["order"]=DateTime.UtcNow.Ticks;entry["createdAt"]=DateTime.UtcNow.ToString("o");entry["success"]=0;entry["failed"]=0;if(start)entry["startOperationKey"]=key;output.Add(entry);
      }
      tasks.AddRange(output);
      // A prepared entry has no jobs yet, so it is not queued here; /v2/prepare queues it when
      // analysis finishes.
      if(startNow)StartWaiting(tasks.Where(t=>MatchesContext(t)&&HasPending(t)));
      // ready=false tells the caller a new task was created; the reuse paths above return true.
      Save();var first=output.FirstOrDefault();return new{ok=true,id=first==null?"":S(first,"id",""),state=first==null?"":S(first,"state",""),ready=false};}
    // Lease protocol for client-side material analysis of a task in preparing or
    // preparation_failed; tasks in any other state just report their state.
    if(route=="/v2/prepare"&&method=="POST")lock(sync){
      var t=OwnedTask(S(data,"id","")); RequireTaskRoot(t);
      if(!AwaitingPreparation(t))return new{ok=true,state=S(t,"state","")};
      var action=S(data,"action","");var owner=S(data,"owner","");
      DateTime activeLease;
      // While another owner's lease has not expired, nothing changes and alive=false is returned.
      if(DateTime.TryParse(S(t,"preparationLeaseUntil",""),out activeLease)&&activeLease.ToUniversalTime()>DateTime.UtcNow&&S(t,"preparationOwner","")!=owner)
        return new{ok=true,state=S(t,"state",""),alive=false};
      // Apart from retry, a call whose non-empty owner differs from the recorded owner is refused
      // even after the lease expires; retry is how a new owner takes over.
      if(action!="retry"&&owner!=""&&S(t,"preparationOwner","")!=owner)return new{ok=true,state=S(t,"state",""),alive=false};
      if(action=="heartbeat"||action=="retry"){
        // A non-empty owner must be a GUID. It gets a 50-second lease, and its progress text is
        // cut to 80 characters.
        if(owner!=""){Guid live;if(!Guid.TryParse(owner,out live))throw new Exception("素材分析会话无效");
          t["preparationOwner"]=owner;t["preparationLeaseUntil"]=DateTime.UtcNow.AddSeconds(50).ToString("o");
          var progress=S(data,"progress","正在分析原图");t["preparationProgress"]=progress.Substring(0,Math.Min(progress.Length,80));
        }
        if(action=="heartbeat")return new{ok=true,state=S(t,"state",""),alive=true};
      }
      // Retry returns a failed preparation to preparing. Fail stores an error of up to 300
      // characters. Finish requires exactly plannedCount jobs, initializes them, replaces the
      // config and queues or schedules the task.
      if(action=="retry"){t["state"]="preparing";t["error"]="";}
      else if(action=="fail"){var msg=S(data,"error","商品素材分析失败");t["state"]="preparation_failed";t["error"]=msg.Substring(0,Math.Min(msg.Length,300));}
      else if(action=="finish"){var jobs=A(data,"jobs");if(jobs.Length!=Convert.ToInt32(S(t,"plannedCount","")))throw new Exception("分析后的图片数量与入队时不一致");InitializeJobs(jobs);t["jobs"]=jobs;t["config"]=D(data["config"]);t["state"]=S(t,"scheduledAt","")==""?"queued":"scheduled";t["error"]="";t.Remove("preparation");}
      else throw new Exception("未知素材分析操作");
      // Every action except retry releases the lease; retry keeps the lease it was just granted.
      if(action!="retry"){t.Remove("preparationLeaseUntil");t.Remove("preparationOwner");t.Remove("preparationProgress");}
      Save();return new{ok=true,state=S(t,"state",""),alive=true};
    }
    // The request must state explicitQueue=true, and an account must be connected.
    if(route=="/v2/control"&&method=="POST")lock(sync){
      if(S(data,"explicitQueue","").ToLowerInvariant()!="true")throw new Exception("请刷新创作中心后执行队列操作");
      if(auth=="")throw new Exception("请先连接网站账号");
      var action=S(data,"action");
      var scoped=tasks.Where(t=>MatchesContext(t)&&HasPending(t)).ToArray();
      Dictionary<string,object>[] selected;
      if(action=="start"){
        // start only wakes an idle queue. A paused product keeps its exact
        // images and must be resumed explicitly so the user sees what remains.
        if(StartBlocked(scoped))throw new Exception("请先继续已暂停的任务");
        selected=scoped.Where(t=>S(t,"state","")=="waiting").ToArray();
      }else if(action=="resume")selected=scoped.Where(Resumable).ToArray();
      else throw new Exception("未知队列操作");
      if(selected.Length==0)return new{ok=true,count=0};
      // Clearing reviewPending and the network backoff makes the tasks eligible in Next
      // immediately.
      foreach(var t in selected){t["state"]="queued";t["reviewPending"]="";t["error"]="";t.Remove("networkRetryAt");t.Remove("networkRetries");}
      paused=false;Save();return new{ok=true,count=selected.Length};}
    // Per-task actions: pause, delete, priority and the three edit actions.
    if(route=="/v2/task"&&method=="POST")lock(sync){var a=S(data,"action");
      var t=OwnedTask(S(data,"id",""));
      var state=S(t,"state","");
      // A running task only accepts pause or delete; editing waits until it is paused.
      if(state=="running"&&a!="pause"&&a!="delete")
        throw new Exception("此商品已开始执行，暂停后可编辑尚未提交的图片");
      // Delete also sets the state on the removed dictionary, so a worker still holding it sees
      // deleted at its next check and stops; pause is noticed the same way, also inside
      // DownloadOutput.
      if(a=="pause")t["state"]="paused";else if(a=="delete"){t["state"]="deleted";tasks.Remove(t);}
      else if(a=="priority"){if(state!="waiting"&&state!="queued")throw new Exception("仅可调整排队任务的优先顺序");t["priority"]=DateTime.UtcNow.Ticks;}
      else if(a=="begin-edit"||a=="cancel-edit"||a=="edit"){RequireTaskRoot(t);return ChangeQueuedTask(t,data,a);}
      else throw new Exception("未知任务操作");
      Save();return new{ok=true};}
    return null;
  }
  /// <summary>
  /// The edit lease is active only while editUntil lies in the future; a missing or unparsable
  /// value means no lease.
  /// </summary>
  private static bool EditHeld(Dictionary<string,object> task){DateTime until;return DateTime.TryParse(S(task,"editUntil",""),out until)&&until.ToUniversalTime()>DateTime.UtcNow;}
  private static void ClearEdit(Dictionary<string,object> task){task.Remove("editUntil");task.Remove("editToken");}
  /// <summary>
  /// An image can be edited only while it is pending, was never submitted and is not being
  /// uploaded.
  /// </summary>
  private bool EditableImage(Dictionary<string,object> job){return S(job,"state","")=="pending"&&S(job,"deliveryId","")==""&&!ReferenceEquals(job,submittingJob);}
  /// <summary>
  /// begin-edit takes a 95-second lease keyed by editToken, and Next skips a task under lease. edit
  /// applies a patch: once the task has started, only per-image revision text; before that, the
  /// whole job list, config and schedule. cancel-edit releases the lease only for its holder.
  /// </summary>
  private object ChangeQueuedTask(Dictionary<string,object> task,Dictionary<string,object> data,string action){
    var token=S(data,"editToken","");var held=S(task,"editToken","");
    // A cancel with a foreign or empty token still reports success but leaves the lease in place.
    if(action=="cancel-edit"){if(token!=""&&token==held){ClearEdit(task);Save();}return new{ok=true};}
    var state=S(task,"state","");
    if(state!="waiting"&&state!="queued"&&state!="scheduled"&&state!="paused")throw new Exception("此任务已离开排队列表");
    var started=HasStarted(task);var jobs=A(task,"jobs");
    if(!jobs.Select(D).Any(EditableImage))throw new Exception("没有尚未提交的图片可编辑");
    // Once the lease expires any token passes this check.
    if(EditHeld(task)&&token!=held)throw new Exception("此任务正由另一个窗口编辑");
    if(action=="begin-edit"){
      // A valid UUID owner prevents a second client from silently seizing the
      // edit slot. The lease is persisted and expires if that owner disappears.
      Guid owner;if(!Guid.TryParse(token,out owner))throw new Exception("缺少编辑编号");
      // Calling begin-edit again with the same token renews the lease; started tells the client
      // which kind of edit is allowed.
      task["editToken"]=token;task["editUntil"]=DateTime.UtcNow.AddSeconds(95).ToString("o");Save();return new{ok=true,started=started};
    }
    var patch=D(data.ContainsKey("patch")?data["patch"]:null);
    if(started){
      // After the task has started, only the lease holder can change revision text.
      if(token==""||token!=held||!patch.ContainsKey("revisions"))throw new Exception("请选择尚未提交的图片修改");
      var changes=new Dictionary<int,string>();
      foreach(var item in A(patch,"revisions").Select(D)){
        // A bad or duplicate index, or an image that has meanwhile been submitted, rejects the
        // whole patch before any change is applied.
        int i;if(!int.TryParse(S(item,"index",""),out i)||i<0||i>=jobs.Length||!EditableImage(D(jobs[i]))||changes.ContainsKey(i))throw new Exception("有图片已提交或离开队列，请重新打开编辑");
        var revision=S(item,"revision","").Trim();changes.Add(i,revision.Substring(0,Math.Min(2000,revision.Length)));
      }
      if(changes.Count==0)throw new Exception("没有可保存的图片修改");
      foreach(var change in changes)D(jobs[change.Key])["revision"]=change.Value;
    }else{
      var newJobs=A(patch,"jobs");
      if(newJobs.Length==0||!patch.ContainsKey("config"))throw new Exception("请至少保留一张要生成的图片");
      // The task's own id is excluded, so keeping its current time does not count as a clash.
      ValidateSchedules(new object[]{patch},S(task,"id",""));
      InitializeJobs(newJobs);
      task["config"]=patch["config"];task["jobs"]=newJobs;task["plannedCount"]=newJobs.Length;task["scheduledAt"]=S(patch,"scheduledAt","");
      // Paused stays paused; a schedule gives scheduled; waiting stays waiting; anything else
      // becomes queued. For example, a scheduled task whose time is cleared becomes queued.
      task["state"]=state=="paused"?"paused":S(task,"scheduledAt","")!=""?"scheduled":state=="waiting"?"waiting":"queued";
    }
    ClearEdit(task);Save();return new{ok=true};
  }
  /// <summary>
  /// Rejects times that are not in the future or that clash with another scheduled or preparing
  /// task of this account, or with an earlier entry of the same batch. Times are compared as UTC
  /// round-trip strings, so the same instant written with different offsets clashes.
  /// </summary>
  private void ValidateSchedules(object[] entries,string excluded){
    var existing=new HashSet<string>(tasks.Where(t=>S(t,"id","")!=excluded&&S(t,"userId","")==userId&&S(t,"scheduledAt","")!=""&&(S(t,"state","")=="scheduled"||AwaitingPreparation(t))).Select(t=>DateTime.Parse(S(t,"scheduledAt","")).ToUniversalTime().ToString("o")));
    foreach(var item in entries){var e=D(item);var value=S(e,"scheduledAt","");if(value=="")continue;
      // Any scheduled entry needs the permission read from capabilities.
      if(!scheduleAllowed)throw new Exception("账号没有定时执行权限");
      DateTime parsed;if(!DateTime.TryParse(value,out parsed)||parsed.ToUniversalTime()<=DateTime.UtcNow)throw new Exception("定时时间必须晚于当前时间");
      if(!existing.Add(parsed.ToUniversalTime().ToString("o")))throw new Exception("该时间已有定时任务");
    }
  }
  private static bool AwaitingPreparation(Dictionary<string,object> task){
    return S(task,"state","")=="preparing"||S(task,"state","")=="preparation_failed";
  }
  /// <summary>
  /// Mutates each job in place: paths from fileIds through ResolveFile, a new requestKey, state
  /// pending, and cleared delivery, path, hash, error and retry count.
  /// </summary>
  private void InitializeJobs(object[] jobs){foreach(var item in jobs){var job=D(item);job["paths"]=A(job,"fileIds").Select(x=>ResolveFile(Convert.ToString(x))).ToArray();job["requestKey"]=Guid.NewGuid().ToString();job["state"]="pending";job["deliveryId"]="";job["localPath"]="";job["sha256"]="";job["error"]="";job["retries"]=0;}}
  /// <summary>
  /// Ordinary ids go to the resolver callback; ids with the library prefix must match a library
  /// record of the current account and root, whose path is checked against the root.
  /// </summary>
  private string ResolveFile(String id){
    if(!id.StartsWith("library-"))return resolve(id);
    // Library files must belong to the current account and root; otherwise a
    // crafted JSON payload could submit an unrelated asset as the reference.
    var item=library.FirstOrDefault(x=>S(x,"id","")==id&&S(x,"userId","")==userId&&S(x,"root","")==root());
    if(item==null)throw new Exception("资料图不属于当前账号或目录");
    ValidatePath(S(item,"path",""));
    return S(item,"path","");
  }
  private void ValidatePath(string p,bool allowRoot=false){ValidatePathInRoot(root(),p,allowRoot);}
  /// <summary>
  /// Throws when p is outside rootPath (the root itself is allowed only with allowRoot). It also
  /// throws when any existing component from p up to and including the root is a reparse point.
  /// </summary>
  private static void ValidatePathInRoot(string rootPath,string p,bool allowRoot=false){
    // Both paths are made absolute. Anything other than the root itself must start with root plus
    // the directory separator, so a sibling like "D:\\work2" does not pass for "D:\\work".
    string parent=Path.GetFullPath(rootPath).TrimEnd(Path.DirectorySeparatorChar);p=Path.GetFullPath(p);
    // Queue folders are read-only source folders and may be deep. Descendant
    // checks still apply; only write/delete operations must stay below the root.
    if((!allowRoot||!p.Equals(parent,StringComparison.OrdinalIgnoreCase))&&!p.StartsWith(parent+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new Exception("路径不在助手授权目录");
    // Walks from p up through each parent; the break after checking the root keeps the walk from
    // leaving it.
    for(string current=p;current.Length>=parent.Length;current=Path.GetDirectoryName(current)){
      if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new Exception("不处理链接目录");
      // Every existing component up to the product folder itself must not be
      // a link, including a linked product folder or a file passed as one.
      if(current.Equals(parent,StringComparison.OrdinalIgnoreCase))break;
    }
  }
  /// <summary>
  /// The reply body is parsed as JSON; a reply that is not an object becomes an empty dictionary.
  /// </summary>
  private Dictionary<string,object> Remote(string method,string route,byte[] body,string contentType="application/json",string authorization=null){
    var bytes=Request(method,route,body,contentType,authorization);
    return D(json.DeserializeObject(Encoding.UTF8.GetString(bytes)));
  }
  private byte[] Request(string method,string route,byte[] body,string contentType="application/json",string authorization=null){
    // Only reads, delivery creation and acknowledgements are retried; other
    // calls fail once so that a paid server submission is not replayed.
    bool idempotentRead=method=="GET"||(method=="POST"&&(route=="/api/automation/deliveries"||route.EndsWith("/ack",StringComparison.Ordinal)));
    return idempotentRead?DesktopGateway.RetryRead(()=>RequestOnce(method,route,body,contentType,authorization)):RequestOnce(method,route,body,contentType,authorization);
  }
  /// <summary>
  /// Refuses any route outside /api/automation/, sends either the given authorization or the stored
  /// one, and disables redirects so the header is not followed elsewhere.
  /// </summary>
  private HttpWebRequest AutomationRequest(string method,string route,string authorization){
    if(!route.StartsWith("/api/automation/",StringComparison.Ordinal))throw new Exception("助手仅连接自动执行接口");
    var request=DesktopGateway.CreateRequest(route);
    // One short-lived connection per call avoids stale .NET keep-alive sockets.
    request.KeepAlive=false;request.ServicePoint.Expect100Continue=false;request.ServicePoint.ConnectionLimit=8;
    request.Method=method;request.Headers["Authorization"]=authorization??auth;
    // Capabilities are lightweight; other requests allow a busy account queue.
    request.Timeout=route=="/api/automation/capabilities"?10000:120000;request.ReadWriteTimeout=request.Timeout;
    request.AllowAutoRedirect=false;
    return request;
  }
  /// <summary>
  /// Sends the optional body and returns the whole reply. 502, 503 and 504 become an IOException
  /// whose message RecoverableNetwork recognizes. Other HTTP errors become an Exception carrying
  /// the reply text, which pauses the task. Errors with no reply are rethrown for their status to
  /// be judged.
  /// </summary>
  private byte[] RequestOnce(string method,string route,byte[] body,string contentType,string authorization){
    var request=AutomationRequest(method,route,authorization);
    if(body!=null){request.ContentType=contentType;request.ContentLength=body.Length;using(var stream=request.GetRequestStream())stream.Write(body,0,body.Length);}    
    try{using(var response=(HttpWebResponse)request.GetResponse())using(var stream=response.GetResponseStream())using(var buffer=new MemoryStream()){stream.CopyTo(buffer);return buffer.ToArray();}}
    catch(WebException exception){if(exception.Response==null)throw;using(var response=exception.Response){var http=response as HttpWebResponse;var status=http==null?HttpStatusCode.InternalServerError:http.StatusCode;if(status==HttpStatusCode.BadGateway||status==HttpStatusCode.ServiceUnavailable||status==HttpStatusCode.GatewayTimeout)throw new IOException("服务器暂时不可用（HTTP "+(int)status+"）");using(var reader=new StreamReader(response.GetResponseStream()))throw new Exception(reader.ReadToEnd());}}
  }
  /// <summary>
  /// Returns the verified bytes, or null once the task stops running. The partial file lives under
  /// the state directory and is named by delivery id and digest, so a different digest never reuses
  /// old bytes. Progress survives failures because the .part is kept and reopened on the next
  /// attempt.
  /// </summary>
  private byte[] DownloadOutput(Dictionary<string,object> task,string id,string digest,int expected,out string partialPath){
    Guid parsedDelivery;
    if(!Guid.TryParse(id,out parsedDelivery)||digest.Length!=64||!digest.All(Uri.IsHexDigit)||expected<=0)throw new InvalidDataException("服务器返回了无效的成图信息");
    // Keep resumable bytes outside the user's product folder until the finished
    // file exactly matches the server delivery hash.
    var directory=Path.Combine(Path.GetDirectoryName(stateFile),"incoming");Directory.CreateDirectory(directory);
    partialPath=Path.Combine(directory,parsedDelivery.ToString("N")+"-"+digest+".part");
    using(var stream=new FileStream(partialPath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
      // A larger .part can only be from an incompatible older attempt. Reset to
      // zero, then use a conditional Range fallback if any live progress exists.
      if(stream.Length>expected)stream.SetLength(0);bool resume=stream.Length>0||Convert.ToInt32(S(task,"networkRetries","0"))>0;var buffer=new byte[8192];
      while(stream.Length<expected){
        // A pause or removal is observed even while a large file is
        // downloading. Keep the partial bytes.
        bool stillRunning;lock(sync)stillRunning=S(task,"state","")=="running";
        if(!stillRunning)return null;
        // Ranged requests fetch at most 32,768 bytes; for example expected 100000 with 40000
        // present asks for 40000-72767.
        long start=stream.Length;long end=resume?Math.Min(expected-1L,start+32767):expected-1;
        var request=AutomationRequest("GET","/api/automation/deliveries/"+id+"/file",null);request.AutomaticDecompression=DecompressionMethods.None;
        request.Timeout=30000;request.ReadWriteTimeout=20000;
        // If-Range carries the quoted digest as the entity tag.
        if(resume){request.AddRange(start,end);request.Headers["If-Range"]="\""+digest+"\"";}
        try{using(var response=(HttpWebResponse)request.GetResponse()){
          if(response.StatusCode==HttpStatusCode.PartialContent){
            var expectedRange=string.Format(CultureInfo.InvariantCulture,"bytes {0}-{1}/{2}",start,end,expected);
            // A 206 reply is accepted only in ranged mode and only with the exact Content-Range,
            // for example "bytes 40000-72767/100000".
            if(!resume||!string.Equals(response.Headers["Content-Range"],expectedRange,StringComparison.OrdinalIgnoreCase))throw new DownloadInterrupted("下载分段位置不符，正在重新连接");
          }else if(response.StatusCode==HttpStatusCode.OK){stream.SetLength(0);end=expected-1;}else throw new DownloadInterrupted("服务器暂时无法传送图片");
          // Reads until the requested end; an I/O error or an early end of stream becomes
          // DownloadInterrupted, keeping what was written.
          stream.Position=stream.Length;using(var source=response.GetResponseStream()){while(stream.Position<end+1){
            int read;
            try{read=source.Read(buffer,0,(int)Math.Min(buffer.Length,end+1-stream.Position));}catch(IOException exception){throw new DownloadInterrupted("图片传输中断，已保留下载进度",exception);}
            if(read==0)throw new DownloadInterrupted("图片未传完，已保留下载进度");
            stream.Write(buffer,0,read);}}
        }}catch(WebException exception){using(var response=exception.Response as HttpWebResponse)if(response!=null&&(response.StatusCode==HttpStatusCode.BadGateway||response.StatusCode==HttpStatusCode.ServiceUnavailable||response.StatusCode==HttpStatusCode.GatewayTimeout))throw new DownloadInterrupted("下载服务暂时不可用",exception);throw;}
        // After the first pass every further request is ranged.
        resume=true;
      }
      // A complete file whose length or hash does not match is emptied, and the recoverable error
      // makes the next attempt download it fresh.
      stream.Position=0;byte[] complete;using(var reader=new BinaryReader(stream,Encoding.UTF8,true))complete=reader.ReadBytes(expected);
      if(complete.Length!=expected||!string.Equals(Sha(complete),digest,StringComparison.OrdinalIgnoreCase)){stream.SetLength(0);throw new DownloadInterrupted("下载文件与服务器不一致，正在重新获取同一张图");}
      return complete;
    }
  }
  /// <summary>
  /// Builds a multipart body in memory: text fields first, then each source file as an "images"
  /// part with a generic file name and a content type chosen by extension. Each path must lie
  /// inside the root and be at most 25,000,000 bytes.
  /// </summary>
  private Dictionary<string,object> Upload(string route,Dictionary<string,string> fields,object[] paths){
    var boundary="Ceramic"+Guid.NewGuid().ToString("N");using(var ms=new MemoryStream()){
      Action<string> put=v=>{var b=Encoding.UTF8.GetBytes(v);ms.Write(b,0,b.Length);};
      foreach(var f in fields)put("--"+boundary+"\r\nContent-Disposition: form-data; name=\""+f.Key+"\"\r\n\r\n"+f.Value+"\r\n");
      foreach(var item in paths){var p=Convert.ToString(item);ValidatePath(p);var bytes=File.ReadAllBytes(p);if(bytes.Length>25000000)throw new Exception("原图超过25MB，请先缩小原图");
        put("--"+boundary+"\r\nContent-Disposition: form-data; name=\"images\"; filename=\"source"+Path.GetExtension(p)+"\"\r\nContent-Type: "+(p.EndsWith(".png",StringComparison.OrdinalIgnoreCase)?"image/png":p.EndsWith(".webp",StringComparison.OrdinalIgnoreCase)?"image/webp":"image/jpeg")+"\r\n\r\n");
        ms.Write(bytes,0,bytes.Length);put("\r\n");}put("--"+boundary+"--\r\n");return Remote("POST",route,ms.ToArray(),"multipart/form-data; boundary="+boundary);}
  }
  /// <summary>
  /// jobIndex is the job's originalIndex when present, else its current position; the config is
  /// sent as JSON. Because the delivery route is retried as a read, the unchanged requestKey lets
  /// the server return the same delivery on a repeat.
  /// </summary>
  private Dictionary<string,object> Submit(Dictionary<string,object> t,Dictionary<string,object> j,int index){
    var fields=new Dictionary<string,string>{{"requestKey",S(j,"requestKey","")},{"taskId",S(t,"id","")},{"jobIndex",S(j,"originalIndex",index.ToString())},{"revision",S(j,"revision","")},{"config",json.Serialize(t["config"])},{"scheduledAt",S(t,"scheduledAt","")},{"previewOnly","0"}};
    return Upload("/api/automation/deliveries",fields,A(j,"paths"));
  }
  /// <summary>
  /// Fills config gaps from a server analysis at most once per config. The analyzing flag and
  /// Monitor.Wait make the worker and a prefetch wait for each other, and analysisDone makes later
  /// calls return at once.
  /// </summary>
  private void AnalyzeTask(Dictionary<string,object> t){
    Dictionary<string,object> config;
    // Monitor.Wait releases sync while waiting and takes it again before the loop re-checks the
    // flag.
    lock(sync){while(S(t,"analyzing","")=="yes")Monitor.Wait(sync);
      config=D(t["config"]);
      // Compared after ToLowerInvariant because S turns a stored true into "True".
      if(S(config,"analysisDone","").ToLowerInvariant()=="true")return;
      t["analyzing"]="yes";
    }
    try{
      // Sends at most three distinct source paths taken from all jobs.
      var sample=A(t,"jobs").SelectMany(j=>A(D(j),"paths")).Distinct().Take(3).ToArray();
      var meta=Upload("/api/automation/analyze",new Dictionary<string,string>(),sample);
      lock(sync){
        // Retry may replace config while this analysis is uploading. Never let
        // stale text from the replaced attempt back into the queue.
        if(ReferenceEquals(config,t["config"])){
          // Only empty productType, material and crafts are filled, so values the user entered are
          // kept.
          foreach(var key in new[]{"productType","material"})if(S(config,key,"")==""&&meta.ContainsKey(key))config[key]=meta[key];
          if(A(config,"crafts").Length==0&&meta.ContainsKey("crafts"))config["crafts"]=meta["crafts"];
          config["analysisDone"]=true;config["uncertain"]=A(meta,"uncertain");Save();
        }
      }
    }finally{lock(sync){t["analyzing"]="";Monitor.PulseAll(sync);}}
  }
  /// <summary>
  /// Next skips the running task, so this analyzes the task that would run after it, on a
  /// thread-pool thread; a failure is only recorded as analysisError.
  /// </summary>
  private void PrefetchNext(){Dictionary<string,object> next;lock(sync)next=Next();if(next==null)return;ThreadPool.QueueUserWorkItem(a=>{try{AnalyzeTask(next);}catch(Exception exception){lock(sync){next["analysisError"]=exception.Message;Save();}}});}
  /// <summary>
  /// Recounts success and failed from job states.
  /// </summary>
  private static void UpdateResultCounts(Dictionary<string,object> task){var jobs=A(task,"jobs");task["success"]=jobs.Count(x=>S(D(x),"state","")=="done");task["failed"]=jobs.Count(x=>S(D(x),"state","")=="failed");}
  /// <summary>
  /// Rewrites the summary file in the delivered folder on each call, under sync. It lists title,
  /// start and end times, totals, duration and one "name | state | error" line per job not deleted.
  /// </summary>
  private void Report(Dictionary<string,object> t,string folder){lock(sync){var jobs=A(t,"jobs").Select(x=>D(x)).Where(j=>S(j,"state","")!="deleted").ToArray();var b=new StringBuilder();b.AppendLine("自动执行记录");b.AppendLine("标题："+S(D(t["config"]),"title",""));b.AppendLine("开始时间："+S(t,"startedAt",""));b.AppendLine("结束时间："+S(t,"completedAt",""));b.AppendLine("总张数："+jobs.Length);b.AppendLine("成功："+jobs.Count(j=>S(j,"state","")=="done"));b.AppendLine("失败："+jobs.Count(j=>S(j,"state","")=="failed"));b.AppendLine("用时秒："+S(t,"durationSeconds",""));foreach(var j in jobs)b.AppendLine(S(j,"name","")+" | "+S(j,"state","")+" | "+S(j,"error",""));File.WriteAllText(Path.Combine(folder,"执行统计.txt"),b.ToString(),new UTF8Encoding(false));}}
  /// <summary>
  /// Queues every waiting task given and also clears the global pause.
  /// </summary>
  private void StartWaiting(IEnumerable<Dictionary<string,object>> scoped){foreach(var t in scoped.Where(t=>S(t,"state","")=="waiting"))t["state"]="queued";paused=false;}
  /// <summary>
  /// Paused tasks are resumable, and so are queued tasks while the global pause is set.
  /// </summary>
  private bool Resumable(Dictionary<string,object> task){return S(task,"state","")=="paused"||paused&&S(task,"state","")=="queued";}
  // A scoped paused item means "continue the paused work", not "start another folder".
  private bool StartBlocked(Dictionary<string,object>[] scoped){return paused&&scoped.Any(Resumable);}
  /// <summary>
  /// A task is in context when account and origin match exactly and the roots match
  /// case-insensitively, ignoring trailing backslashes.
  /// </summary>
  private bool MatchesContext(Dictionary<string,object> t){return S(t,"userId","")==userId&&string.Equals(S(t,"root","").TrimEnd('\\'),root().TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)&&S(t,"origin","")==origin();}
  /// <summary>
  /// True when any job is still pending.
  /// </summary>
  private static bool HasPending(Dictionary<string,object> task){return A(task,"jobs").Any(x=>S(D(x),"state","")=="pending");}
  /// <summary>
  /// A task has started once startedAt is set or any job has left pending or received a deliveryId;
  /// a deleted job therefore counts as started.
  /// </summary>
  private static bool HasStarted(Dictionary<string,object> task){return S(task,"startedAt","")!=""||A(task,"jobs").Any(x=>S(D(x),"state","")!="pending"||S(D(x),"deliveryId","")!="");}
  /// <summary>
  /// Only tasks in context with pending jobs, no active edit lease and no backoff still running are
  /// candidates. A scheduled or queued task whose time has passed goes first, earliest time first.
  /// Otherwise unscheduled queued tasks run by priority descending, then creation order. Waiting,
  /// paused and future-scheduled tasks are never picked.
  /// </summary>
  private Dictionary<string,object> Next(){var active=tasks.Where(t=>MatchesContext(t)&&!EditHeld(t)&&HasPending(t)&&NetworkRetryDue(t)).ToList();var due=active.Where(t=>(S(t,"state","")=="scheduled"||S(t,"state","")=="queued")&&S(t,"scheduledAt","")!=""&&DateTime.Parse(S(t,"scheduledAt","")).ToUniversalTime()<=DateTime.UtcNow).OrderBy(t=>DateTime.Parse(S(t,"scheduledAt",""))).FirstOrDefault();return due??active.Where(t=>S(t,"state","")=="queued"&&S(t,"scheduledAt","")=="").OrderByDescending(t=>Convert.ToInt64(S(t,"priority","0"))).ThenBy(t=>Convert.ToInt64(S(t,"order","0"))).FirstOrDefault();}
  /// <summary>
  /// A task without a backoff time is always due.
  /// </summary>
  private static bool NetworkRetryDue(Dictionary<string,object> task){DateTime due;return !DateTime.TryParse(S(task,"networkRetryAt",""),out due)||due.ToUniversalTime()<=DateTime.UtcNow;}
  // These transport failures can happen after a result has committed. Keep the
  // same delivery/task request so the server returns the existing result
  // instead of generating a second paid image.
  private static bool RecoverableNetwork(Exception error){
    if(error is DownloadInterrupted)return true;
    var web=error as WebException;
    if(web!=null)return web.Status==WebExceptionStatus.Timeout||web.Status==WebExceptionStatus.ConnectFailure||web.Status==WebExceptionStatus.ConnectionClosed||web.Status==WebExceptionStatus.ReceiveFailure||web.Status==WebExceptionStatus.SendFailure||web.Status==WebExceptionStatus.NameResolutionFailure||web.Status==WebExceptionStatus.KeepAliveFailure;
    return error is IOException&&(error.Message.StartsWith("服务器暂时不可用",StringComparison.Ordinal)||error.InnerException is System.Net.Sockets.SocketException);
  }
  /// <summary>
  /// The worker loop: with nothing to do it sleeps 700 ms and polls again. A picked task is marked
  /// running and saved before any network work; startedAt is set only on the first run.
  /// </summary>
  private void Run(){while(true){
      Dictionary<string,object> task=null;
      lock(sync){
        if(!paused&&!updateLease)task=Next();
        if(task!=null){workerBusy=true;task["state"]="running";task["error"]="";if(S(task,"startedAt","")=="")task["startedAt"]=DateTime.UtcNow.ToString("o");Save();}
      }
      if(task==null){Thread.Sleep(700);continue;}
      try{
        // Analysis runs first because Submit sends the config it completes.
        AnalyzeTask(task);PrefetchNext();
        var product=S(task,"productPath","");
        ValidatePath(product, true);
        // The report folder is named after the config title and created under the product folder.
        var deliveredFolder=Path.Combine(product,"【已完成】"+SafeName(S(D(task["config"]),"title","产品")));ValidatePath(deliveredFolder);Directory.CreateDirectory(deliveredFolder);
        var jobs=A(task,"jobs");
        // Stops at a pause or delete and skips jobs that are done, failed or deleted.
        for(var i=0;i<jobs.Length;i++){Dictionary<string,object> job;lock(sync){if(S(task,"state","")=="paused"||S(task,"state","")=="deleted")break;job=D(jobs[i]);if(S(job,"state","")=="done"||S(job,"state","")=="failed"||S(job,"state","")=="deleted")continue;}
          // A job with a saved deliveryId is not submitted again; after a restart or network retry
          // its delivery is just polled again.
          if(S(job,"deliveryId","")==""){
            lock(sync){if(S(task,"state","")!="running")break;if(S(job,"state","")!="pending")continue;submittingJob=job;}
            // The deliveryId is saved as soon as the server accepts, so a crash after this point
            // cannot submit the same job again.
            try{var accepted=Submit(task,job,i);lock(sync){job["deliveryId"]=S(accepted,"id","");Save();}
            }finally{lock(sync)submittingJob=null;}
          }
          var id=S(job,"deliveryId","");Dictionary<string,object> status=null;
          // Polls every 1.5 seconds while processing. A pause during a sleep ends polling with
          // status still null, or still processing, and the check below then leaves the job loop.
          do{Thread.Sleep(1500);lock(sync){if(S(task,"state","")!="running")break;}status=Remote("GET","/api/automation/deliveries/"+id,null,"application/json",null);}while(S(status,"state","")=="processing");
          // Pause leaves the server delivery intact for resume.
          if(status==null||S(status,"state","")=="processing")break;
          // A failed delivery is retried up to two times with a new requestKey unless the server
          // says it is not retryable; without that flag, an error with a fixed phrase is not
          // retried. Expired is never retried. For example the third failure keeps the job failed,
          // with the try count appended to its error.
          if(S(status,"state","")=="failed"||S(status,"state","")=="expired"){
            bool retry=false;
            lock(sync){
              var metadata=status.ContainsKey("metadata")?D(status["metadata"]):new Dictionary<string,object>();
              int tries=Convert.ToInt32(S(job,"retries","0"));job["error"]=S(status,"error","文件已过期");
              bool deliveryRetryable=metadata.ContainsKey("deliveryRetryable")?Convert.ToBoolean(metadata["deliveryRetryable"]):S(status,"error","").IndexOf("自动修正额度已用完",StringComparison.Ordinal)<0;
              if(S(status,"state","")=="failed"&&deliveryRetryable&&tries<2){job["retries"]=tries+1;job["requestKey"]=Guid.NewGuid().ToString();job["deliveryId"]="";job["state"]="pending";retry=true;}else{job["state"]="failed";
              if(tries>0)job["error"]=S(job,"error","")+"（自动重试次数："+tries+"）";}
              Save();
            }
            Report(task,deliveredFolder);
            // i-- makes the loop handle the same job again, now pending, after a 2-second pause.
            if(retry){i--;Thread.Sleep(2000);}
            continue;
          }
          // Delivered means the server already has the acknowledgement, so the local file must
          // still match the recorded hash. If it does not, the task pauses instead of generating
          // and paying again.
          if(S(status,"state","")=="delivered"){var recorded=S(job,"localPath","");ValidatePath(recorded);if(!File.Exists(recorded)||Sha(File.ReadAllBytes(recorded))!=S(job,"sha256",""))throw new Exception("服务器已交付，但本地文件缺失或改变，请检查历史下载；不会重新扣费生成");}
          else if(S(status,"state","")!="ready")throw new Exception("未知交付状态，任务已暂停");
          // For a ready delivery: download, save into the product folder and record path and hash
          // before deleting the partial file and acknowledging; null from the download means the
          // task was paused.
          if(S(status,"state","")=="ready"){var expectedDigest=S(status,"sha256","");string partialPath;var bytes=DownloadOutput(task,id,expectedDigest,Convert.ToInt32(status["bytes"]),out partialPath);if(bytes==null)break;var targetPath=SaveOutput(task,job,i,bytes,expectedDigest);
            lock(sync){job["localPath"]=targetPath;job["sha256"]=expectedDigest;Save();}
            try{File.Delete(partialPath);}catch(IOException){}catch(UnauthorizedAccessException){}
            // The final image is durable on disk before acknowledgement.
            Remote("POST","/api/automation/deliveries/"+id+"/ack",Encoding.UTF8.GetBytes(json.Serialize(new{sha256=expectedDigest,bytes=bytes.Length})));}
          // A finished job clears the task's network backoff, so later failures start again at the
          // shortest delay.
          lock(sync){job["state"]="done";job["error"]="";task.Remove("networkRetryAt");task.Remove("networkRetries");UpdateResultCounts(task);Save();}
          Report(task,deliveredFolder);
        }
        // A deleted task, or a paused one with work left, keeps its state. Otherwise pending jobs
        // (for example added by a retry) give queued, all done or deleted give completed, and
        // anything else gives incomplete.
        lock(sync){if(S(task,"state","")=="deleted"||(S(task,"state","")=="paused"&&HasPending(task))){Save();continue;}
          UpdateResultCounts(task);
          task["state"]=A(task,"jobs").Any(x=>S(D(x),"state","")=="pending")?"queued":A(task,"jobs").All(x=>S(D(x),"state","")=="done"||S(D(x),"state","")=="deleted")?"completed":"incomplete";
          // The duration is measured from the first start, so time spent paused is included.
          task["completedAt"]=S(task,"state","")=="completed"?DateTime.UtcNow.ToString("o"):"";task["durationSeconds"]=(int)(DateTime.UtcNow-DateTime.Parse(S(task,"startedAt","")).ToUniversalTime()).TotalSeconds;Save();}
        Report(task,deliveredFolder);
      }catch(Exception exception){
        // Only a task still marked running is changed; a pause or delete made meanwhile stands.
        lock(sync){if(S(task,"state","")=="running"){
          // Ordinary connection drops resume from the durable server/local .part
          // progress. Retry continues the original delivery/task batch, so an
          // already completed server result is fetched instead of generating a duplicate.
          int tries=Convert.ToInt32(S(task,"networkRetries","0"));
          // Recoverable errors requeue the task after 5, 10, 20 and then 40 seconds (5 times 2 to
          // the power of tries); after four retries, or on any other error, the task pauses with
          // the message.
          if(RecoverableNetwork(exception)&&tries<4){int delay=5*(1<<tries);task["state"]="queued";task["networkRetries"]=tries+1;task["networkRetryAt"]=DateTime.UtcNow.AddSeconds(delay).ToString("o");task["error"]="连接中断，"+delay+" 秒后继续原任务";}
          else {task["state"]="paused";task["error"]=exception.Message;}
        }Save();}
      }finally{lock(sync){workerBusy=false;}}
    }}
}
