/*
 * Tests the automation engine in two ways. EngineTests pairs the assistant to a fresh root,
 * configures it with a bearer for shop-1 and drives the queue over HTTP: Connect writes product
 * files and returns their scan ids, Enqueue and Run add and start tasks, and WaitFor polls
 * /v2/queue until a task reaches a state. EngineRuleTests calls private AutomationEngine methods
 * through reflection with dictionaries shaped as parsed JSON, and builds engines directly on
 * temporary state folders. The test service delivers the first uploaded image unchanged, which
 * lets tests compare saved output with the source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>The automation queue through the assistant's HTTP interface, against the service stand-in.</summary>
public class EngineTests : AssistantTest, IClassFixture<ServiceStandIn> {
    readonly ServiceStandIn service;
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own root folder.
    /// </summary>
    readonly string root = NewFolder();
    string token;
    public EngineTests(ServiceStandIn service) { this.service = service; }

    /// <summary>
    /// The 8-byte PNG signature, then filler i*7 mod 256 (byte 8 is 56, byte 40 is 24); the service
    /// checks only the first four bytes, so Png(3000) passes as an image.
    /// </summary>
    static byte[] Png(int size) { var b = new byte[size]; new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10 }.CopyTo(b, 0); for (int i = 8; i < size; i++) b[i] = (byte)(i * 7); return b; }
    static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }
    static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
    /// <summary>
    /// Parsed JSON arrays arrive as ArrayList; L turns one into a list of dictionaries.
    /// </summary>
    static List<Dictionary<string, object>> L(object o) { return ((IEnumerable)o).Cast<Dictionary<string, object>>().ToList(); }
    /// <summary>
    /// Post fails the test on any status but 200 and shows the reply text; Refused expects 400 and
    /// returns the message field.
    /// </summary>
    Dictionary<string, object> Post(string path, object body) { var r = Http.Assistant("POST", path, token, Json(body)); Assert.True(r.Status == 200, r.Text); return r.Json; }
    string Refused(string path, object body) { var r = Http.Assistant("POST", path, token, Json(body)); Assert.Equal(400, r.Status); return (string)r.Json["message"]; }
    /// <summary>
    /// Null when the queue no longer holds the task.
    /// </summary>
    Dictionary<string, object> Task(string id) { return L(Http.Assistant("GET", "/v2/queue", token).Json["tasks"]).SingleOrDefault(t => (string)t["id"] == id); }
    /// <summary>
    /// Polls every 200 ms for up to 60 s; on timeout the last seen task is serialized into the
    /// exception.
    /// </summary>
    Dictionary<string, object> WaitFor(string id, string state) {
        for (var end = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < end; Thread.Sleep(200)) { var t = Task(id); if ((string)t["state"] == state) return t; }
        throw new TimeoutException(Json(Task(id)));
    }
    /// <summary>Pairs a fresh root, connects the account and returns the scan's file ids by relative path.</summary>
    Dictionary<string, string> Connect(bool scheduled = false, params string[] files) {
        // Directories are created first; names ending .txt.png get three bytes that are no image,
        // so their delivery fails at the service, and all others get Png(3000).
        foreach (var f in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f))); File.WriteAllBytes(Path.Combine(root, f), f.EndsWith(".txt.png") ? new byte[] { 1, 2, 3 } : Png(3000)); }
        token = StartPaired(root);
        // scheduled sets the token claim that grants timed runs.
        Post("/v2/configure", new { authorization = ServiceStandIn.Bearer("shop-1", scheduled) });
        // The scan's keys are forward-slash relative paths such as 杯/a.png.
        return L(Post("/scan", "")["files"]).ToDictionary(f => (string)f["relativePath"], f => (string)f["id"]);
    }
    /// <summary>
    /// Every job is named 主图-800x800 and uses one file, which puts its output in 主图1-1.
    /// </summary>
    object[] Jobs(params string[] ids) { return ids.Select(id => new { name = "主图-800x800", fileIds = new[] { id } }).ToArray(); }
    string Enqueue(string product, params string[] ids) { return (string)Post("/v2/enqueue", new { tasks = new[] { new { productPath = Path.Combine(root, product), jobs = Jobs(ids), config = new { title = "青瓷杯" } } } })["id"]; }
    Dictionary<string, object> Run(string product, params string[] ids) {
        var id = Enqueue(product, ids);
        // Starting the explicit queue must report one started task.
        Assert.Equal(1, Post("/v2/control", new { explicitQueue = "true", action = "start" })["count"]);
        return WaitFor(id, "completed");
    }

    [Fact]
    public void ConfigureAsksTheServiceForTheAccount() {
        token = StartPaired(root);
        // The account id and scheduled flag come back from the token's claims; an empty
        // authorization is refused.
        var caps = Post("/v2/configure", new { authorization = ServiceStandIn.Bearer("shop-1", true) });
        Assert.Equal("shop-1", caps["userId"]); Assert.Equal(true, caps["scheduled"]);
        Assert.Equal("需要登录网站后连接", Refused("/v2/configure", new { authorization = "" }));
    }

    [Fact]
    public void LibraryKeepsAnAddedPicture() {
        Connect();
        // An added picture is stored under 【自动执行资料】 in the root, named by its new id with the
        // given extension, and listed with its name; a non-image extension is refused.
        var added = Post("/v2/library/add", new { base64 = Convert.ToBase64String(Png(100)), extension = ".png", name = "釉色", kind = "style" });
        Assert.True(File.Exists(Path.Combine(root, "【自动执行资料】", added["id"] + ".png")));
        Assert.Equal("釉色", L(Http.Assistant("GET", "/v2/library", token).Json["items"]).Single(i => (string)i["id"] == (string)added["id"])["name"]);
        Assert.Equal("只支持图片", Refused("/v2/library/add", new { base64 = "AA==", extension = ".exe" }));
    }

    [Fact]
    public void QueuedProductIsGeneratedSavedAndAcknowledged() {
        var ids = Connect(false, "杯/a.png", "杯/b.png");
        // Two images give two jobs; the task waits until the queue is started.
        var id = Enqueue("杯", ids["杯/a.png"], ids["杯/b.png"]);
        Assert.Equal("waiting", Task(id)["state"]);
        Post("/v2/control", new { explicitQueue = "true", action = "start" });
        WaitFor(id, "running");
        // Once running, the task can no longer be opened for editing.
        Assert.Contains("已开始执行", Refused("/v2/task", new { id, action = "begin-edit", editToken = Guid.NewGuid().ToString() }));
        var jobs = L(WaitFor(id, "completed")["jobs"]);
        // Output goes to 主图1-1 in the product folder, each file named with the 【自动出图】 prefix; the
        // 001 file equals a.png because the service returns the first upload as it is.
        var saved = Directory.GetFiles(Path.Combine(root, "杯", "主图1-1"));
        Assert.Equal(2, saved.Length);
        Assert.All(saved, f => Assert.StartsWith("【自动出图】", Path.GetFileName(f)));
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "杯/a.png")), File.ReadAllBytes(saved.Single(f => Path.GetFileName(f).StartsWith("【自动出图】001-"))));
        // The statistics file lands in a 【已完成】 folder named after the config title and counts two
        // successes.
        Assert.Contains("成功：2", File.ReadAllText(Path.Combine(root, "杯", "【已完成】青瓷杯", "执行统计.txt")));
        // Each job's delivery must be acknowledged: the service reports delivered only after an
        // ack whose sha256 and size match.
        Assert.All(jobs, j => Assert.Equal("delivered", service.Get("/api/automation/deliveries/" + j["deliveryId"]).Json["state"]));
    }

    [Fact]
    public void PreparedProductIsFinishedIntoTheQueue() {
        var ids = Connect(false, "杯/a.png");
        // A task with a preparation and plannedCount 1 enters the queue as preparing rather than
        // waiting.
        var id = (string)Post("/v2/enqueue", new { tasks = new[] { new { productPath = Path.Combine(root, "杯"), preparation = new { }, plannedCount = 1, previewSource = ids["杯/a.png"], jobs = new object[0], config = new { } } }, start = "true", startOperationKey = Guid.NewGuid().ToString() })["id"];
        Assert.Equal("preparing", Task(id)["state"]);
        var owner = Guid.NewGuid().ToString();
        // No owner holds the preparation at first, so a heartbeat reports not alive; retry by an
        // owner claims it, and a heartbeat from any other owner is still told not alive.
        Assert.Equal(false, Post("/v2/prepare", new { id, action = "heartbeat", owner })["alive"]);
        Post("/v2/prepare", new { id, action = "retry", owner });
        Assert.Equal(true, Post("/v2/prepare", new { id, action = "heartbeat", owner })["alive"]);
        Assert.Equal(false, Post("/v2/prepare", new { id, action = "heartbeat", owner = Guid.NewGuid().ToString() })["alive"]);
        // finish must bring exactly the planned number of jobs: two against a plan of one is
        // refused, one moves the task to queued.
        Assert.Contains("数量", Refused("/v2/prepare", new { id, action = "finish", owner, jobs = Jobs(ids["杯/a.png"], ids["杯/a.png"]), config = new { } }));
        Assert.Equal("queued", Post("/v2/prepare", new { id, action = "finish", owner, jobs = Jobs(ids["杯/a.png"]), config = new { title = "壶" } })["state"]);
    }

    [Fact]
    public void WaitingTaskIsPrioritizedEditedPausedAndDeleted() {
        var ids = Connect(false, "杯/a.png", "壶/b.png");
        // Two waiting tasks; priority is raised on the second, and a missing priority counts as 0.
        Enqueue("杯", ids["杯/a.png"]); var id = Enqueue("壶", ids["壶/b.png"]);
        Post("/v2/task", new { id, action = "priority" });
        Assert.NotEqual("0", Convert.ToString(Task(id)["priority"] ?? "0"));
        var edit = Guid.NewGuid().ToString();
        // begin-edit returns started false for a task not yet run and holds the edit for its
        // token, so a second token is refused as another window's.
        Assert.Equal(false, Post("/v2/task", new { id, action = "begin-edit", editToken = edit })["started"]);
        Assert.Contains("另一个窗口", Refused("/v2/task", new { id, action = "begin-edit", editToken = Guid.NewGuid().ToString() }));
        // The holder's patch replaces the job list and config.
        Post("/v2/task", new { id, action = "edit", editToken = edit, patch = new { jobs = new[] { new { name = "白底图", fileIds = new[] { ids["壶/b.png"] } } }, config = new { title = "改" } } });
        Assert.Equal("白底图", L(Task(id)["jobs"]).Single()["name"]);
        // cancel-edit releases the hold, so editToken disappears from the task.
        Post("/v2/task", new { id, action = "begin-edit", editToken = edit }); Post("/v2/task", new { id, action = "cancel-edit", editToken = edit });
        Assert.False(Task(id).ContainsKey("editToken"));
        Post("/v2/task", new { id, action = "pause" }); Assert.Equal("paused", Task(id)["state"]);
        Post("/v2/task", new { id, action = "delete" }); Assert.Null(Task(id));
    }

    [Fact]
    public void ResultsArePreviewedRetriedDeletedAndCleared() {
        var ids = Connect(false, "杯/a.png", "杯/b.png");
        // Run waits for completed with two done jobs; the indices below address jobs in that list.
        var id = (string)Run("杯", ids["杯/a.png"], ids["杯/b.png"])["id"];
        // The preview comes back as a JPEG data URL although the source is PNG.
        Assert.StartsWith("data:image/jpeg;base64,", (string)Post("/v2/preview", new { id, index = 0 })["dataUrl"]);
        // A retry with an instruction appends a third job carrying it as revision, and the task
        // completes again.
        Post("/v2/retry", new { id, index = 0, operationKey = Guid.NewGuid().ToString(), instruction = "釉色更亮" });
        var jobs = L(WaitFor(id, "completed")["jobs"]);
        Assert.Equal(3, jobs.Count); Assert.Equal("釉色更亮", jobs[2]["revision"]); Assert.Equal("done", jobs[2]["state"]);
        // delete-image removes job 1's saved file, delete-pending finds nothing pending, and
        // clear-success-records marks job 0 deleted yet leaves its file, giving states deleted,
        // deleted, done.
        Post("/v2/delete-image", new { id, index = 1 });
        Assert.False(File.Exists((string)jobs[1]["localPath"]));
        Assert.Equal(0, Post("/v2/delete-pending", new { id, mode = "all" })["count"]);
        Assert.Equal(1, Post("/v2/clear-success-records", new { id, indices = new[] { 0 } })["count"]);
        Assert.Equal(new[] { "deleted", "deleted", "done" }, L(Task(id)["jobs"]).Select(j => (string)j["state"]));
        Assert.True(File.Exists((string)jobs[0]["localPath"]));
    }

    [Fact]
    public void OpenFolderShowsTheSavedImage() {
        var ids = Connect(false, "杯/a.png");
        var id = (string)Run("杯", ids["杯/a.png"])["id"];
        // With an index the folder is that job's output folder, without one the product folder.
        Assert.Equal(Path.Combine(root, "杯", "主图1-1"), Post("/v2/open-folder", new { id, index = 0 })["folder"]);
        Assert.Equal(Path.Combine(root, "杯"), Post("/v2/open-folder", new { id })["folder"]);
    }

    [Fact]
    public void ANonImageDeliveryFailsWithoutRetry() {
        // The three-byte file fails delivery at the service, which marks it not retryable, so the
        // job fails with zero retries and the task ends incomplete.
        var ids = Connect(false, "杯/bad.txt.png");
        var id = Enqueue("杯", ids["杯/bad.txt.png"]);
        Post("/v2/control", new { explicitQueue = "true", action = "start" });
        var job = L(WaitFor(id, "incomplete")["jobs"]).Single();
        Assert.Equal("failed", job["state"]); Assert.Equal(0, job["retries"]); Assert.Contains("不是", (string)job["error"]);
    }

    [Fact]
    public void SchedulesMustBeAllowedFutureAndUnique() {
        var ids = Connect(false, "杯/a.png");
        // One hour ahead, as round-trip ISO 8601 text.
        var at = DateTime.UtcNow.AddHours(1).ToString("o");
        Func<string, object> entry = when => new { productPath = Path.Combine(root, "杯"), jobs = Jobs(ids["杯/a.png"]), config = new { }, scheduledAt = when };
        // shop-1 was configured without the scheduled claim, so a timed entry is refused; after
        // reconfiguring, a past time, two entries at one time in one request, and a time already
        // taken by a queued task are each refused.
        Assert.Equal("账号没有定时执行权限", Refused("/v2/enqueue", new { tasks = new[] { entry(at) } }));
        Post("/v2/configure", new { authorization = ServiceStandIn.Bearer("shop-1", true) });
        Assert.Equal("定时时间必须晚于当前时间", Refused("/v2/enqueue", new { tasks = new[] { entry(DateTime.UtcNow.AddMinutes(-1).ToString("o")) } }));
        Assert.Equal("该时间已有定时任务", Refused("/v2/enqueue", new { tasks = new[] { entry(at), entry(at) } }));
        Assert.Equal("scheduled", Post("/v2/enqueue", new { tasks = new[] { entry(at) } })["state"]);
        Assert.Equal("该时间已有定时任务", Refused("/v2/enqueue", new { tasks = new[] { entry(at) } }));
    }

    [Fact]
    public void DeletePendingLeavesSubmittedImagesAlone() {
        // The queue file is written before the assistant starts: a paused task for shop-1 whose
        // first pending job already has a delivery id and whose second has none.
        File.WriteAllText(Path.Combine(State, "queue-v2.json"), Json(new { queueMode = "explicit", userId = "shop-1", tasks = new[] { new { id = "t1", userId = "shop-1", origin = Site, root, productPath = root, state = "paused", config = new { },
            jobs = new[] { new { state = "pending", deliveryId = Guid.NewGuid().ToString() }, new { state = "pending", deliveryId = "" } } } } }));
        token = StartPaired(root);
        // A pending job with a delivery id counts as submitted: deleting it alone is refused, and
        // mode all deletes only the other one.
        Assert.Equal("图片已开始生成或已移除", Refused("/v2/delete-pending", new { id = "t1", index = 0 }));
        Assert.Equal(1, Post("/v2/delete-pending", new { id = "t1", mode = "all" })["count"]);
        Assert.Equal(new[] { "pending", "deleted" }, L(Task("t1")["jobs"]).Select(j => (string)j["state"]));
    }
}

/// <summary>The engine's own rules, reached as the worker reaches them.</summary>
public class EngineRuleTests : IClassFixture<ServiceStandIn> {
    /// <summary>
    /// A null target reaches a static member.
    /// </summary>
    static object Call(object target, string name, params object[] args) { return Private.Call(typeof(AutomationEngine), target, name, args); }
    static string Output(object job, object config = null) {
        var js = new JavaScriptSerializer();
        // Serializing then deserializing turns the anonymous objects into the nested Dictionary
        // and ArrayList shapes of parsed JSON; the config goes in wrapped as a task's config
        // field.
        return (string)Call(null, "OutputDirectory", js.DeserializeObject(js.Serialize(new { config = config ?? new { } })), js.DeserializeObject(js.Serialize(job)));
    }

    [Fact]
    public void OutputDirectoryFollowsTypeNameAndSize() {
        // outputType white gives 白底图; a name with 800x800 gives 主图1-1 and with 750×1000
        // (multiplication sign) 主图3-4, while explicit width and height win over the name; 800x600
        // has no ratio folder and stays 主图.
        Assert.Equal("白底图", Output(new { outputType = "white", name = "主图-800x800" }));
        Assert.Equal("主图1-1", Output(new { name = "主图-800x800" }));
        Assert.Equal("主图3-4", Output(new { name = "主图-750×1000" }));
        Assert.Equal("主图3-4", Output(new { outputType = "main", outputWidth = 750, outputHeight = 1000, name = "主图-800x800" }));
        Assert.Equal("主图", Output(new { name = "主图-800x600" }));
        // 透明 and 详情 names pick their folders, a job whose file id is one of config's skus gives
        // SKU图, and 白底图片 falls through to 其他图片.
        Assert.Equal("透明图", Output(new { name = "透明底图2" }));
        Assert.Equal("详情图", Output(new { name = "详情-1" }));
        Assert.Equal("SKU图", Output(new { name = "蓝色款", fileIds = new[] { "f1" } }, new { skus = new[] { new { id = "f1" } } }));
        Assert.Equal("其他图片", Output(new { name = "白底图片" }));
    }

    [Fact]
    public void PathsMustStayBelowTheRoot() {
        var parent = AssistantTest.NewFolder(); var root = Path.Combine(parent, "t");
        // The third argument allows the root itself: the root with a trailing slash passes only
        // when it is true.
        Call(null, "ValidatePathInRoot", root, Path.Combine(root, "a", "b.png"), false);
        Call(null, "ValidatePathInRoot", root, root + "/", true);
        // Assert.Throws wants exactly Exception, not a subclass; the sibling t2 shares the text
        // prefix of t yet is refused, as is a path that climbs out with ..
        Assert.Throws<Exception>(() => Call(null, "ValidatePathInRoot", root, root, false));
        Assert.Throws<Exception>(() => Call(null, "ValidatePathInRoot", root, Path.Combine(parent, "t2", "b.png"), false));
        Assert.Throws<Exception>(() => Call(null, "ValidatePathInRoot", root, Path.Combine(root, "..", "t2"), true));
    }

    [Fact]
    public void AnUnreadableQueueFileIsKeptBeforeTheNextSave() {
        // A truncated queue file; PrepareUpdate must leave its exact text in queue-v2.json.bad.
        var state = AssistantTest.NewFolder(); File.WriteAllText(Path.Combine(state, "queue-v2.json"), "{\"tasks\":[");
        new AutomationEngine(() => "", () => AssistantTest.Site, id => id, state).PrepareUpdate();
        Assert.Equal("{\"tasks\":[", File.ReadAllText(Path.Combine(state, "queue-v2.json.bad")));
    }

    [Fact]
    public void InterruptedDownloadResumesWithRanges() {
        var root = AssistantTest.NewFolder(); var state = AssistantTest.NewFolder(); var image = Path.Combine(root, "a.png");
        // 100000 random bytes from seed 1 with a PNG signature in front, so the service accepts
        // them.
        var bytes = new byte[100000]; new Random(1).NextBytes(bytes); new byte[] { 0x89, 0x50, 0x4E, 0x47, 13, 10, 26, 10 }.CopyTo(bytes, 0); File.WriteAllBytes(image, bytes);
        var engine = new AutomationEngine(() => root, () => AssistantTest.Site, id => id, state);
        engine.Route("POST", "/v2/configure", "{\"authorization\":\"" + ServiceStandIn.Bearer("shop-1") + "\"}");
        var delivery = (string)((Dictionary<string, object>)Call(engine, "Upload", "/api/automation/deliveries", new Dictionary<string, string> { { "requestKey", Guid.NewGuid().ToString() } }, new object[] { image }))["id"];
        Dictionary<string, object> status = null;
        // Two polls, since the service answers processing to the first and ready from then on; the
        // second carries the sha256.
        for (int i = 0; i < 2; i++) status = (Dictionary<string, object>)Call(engine, "Remote", "GET", "/api/automation/deliveries/" + delivery, null, "application/json", null);
        var digest = (string)status["sha256"];
        // The progress kept from an interrupted attempt: the first 40000 bytes.
        Directory.CreateDirectory(Path.Combine(state, "incoming"));
        // The partial download sits in incoming, named from the delivery id without dashes and the
        // digest, and holds the first 40000 bytes.
        File.WriteAllBytes(Path.Combine(state, "incoming", Guid.Parse(delivery).ToString("N") + "-" + digest + ".part"), bytes.Take(40000).ToArray());
        var task = new Dictionary<string, object> { { "state", "running" }, { "networkRetries", "1" } };
        // args[4] is an out parameter that receives the saved file's path.
        var args = new object[] { task, delivery, digest, bytes.Length, null };
        Assert.Equal(bytes, (byte[])Call(engine, "DownloadOutput", args));
        // The sum is written as the kept 40000 bytes, one 32768-byte range and the last 27232; it
        // equals 100000, so this checks the full size while the comparison above checks the
        // content.
        Assert.Equal(40000 + 32768 + 27232, new FileInfo((string)args[4]).Length);
    }
}
