/*
 * Checks and records reading progress for plain-text and EPUB books, and defines receipt and
 * release-artifact records. The merge methods first check a relative book path. They then return a
 * deep copy of the latest progress object, with only that path's entry updated. MergePosition
 * sends the incoming position through Position, so both entry points apply the same checks.
 * ValidateEpub checks the archive's file size, entry count, entry paths and real decompressed
 * sizes before it looks for the content index. HoopReceipt round-trips through JSON and accepts
 * its date either as text or as seconds after 2001-01-01 UTC.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Collections.Frozen;
using System.Linq;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;


namespace HoopCore
{
public static class HoopReading
{
    public const long MaximumBookBytes=50_000_000;
    public static JsonObject MergeTextPosition(JsonObject latest,string path,double fraction,long timestamp)
    {
        // Rejects empty, over-long, absolute, backslash and colon paths, and any empty, "." or
        // ".." segment; for example "a//b.txt" fails because splitting on '/' yields an empty
        // segment.
        if(path.Length>2048||path.Length==0||path.StartsWith('/')||path.Contains('\\')||path.Contains(':')||path.Split('/').Any(p=>p is ""or"."or".."))throw new ArgumentException("图书路径或阅读进度无效。");
        var extension=Path.GetExtension(path).ToLowerInvariant();
        // The extension is lower-cased first, so "Notes.MD" passes.
        if(extension is not(".txt"or".md"))throw new ArgumentException("图书路径或阅读进度无效。");
        if(!double.IsFinite(fraction)||fraction<0||fraction>1||timestamp<0)throw new ArgumentException("图书路径或阅读进度无效。");
        // Cloning leaves the caller's object unchanged, and cloning the existing entry keeps any
        // keys other than scroll, pct and ts.
        var next=(latest.DeepClone()as JsonObject)!;
        var existing=(next[path]as JsonObject)?.DeepClone()as JsonObject??[];
        existing["scroll"]=fraction;existing["pct"]=fraction;existing["ts"]=timestamp;next[path]=existing;return next;
    }
    public static void ValidateEpub(string file,CancellationToken cancellation=default)
    {
        // The compressed file size is checked before the archive is opened.
        if(new FileInfo(file).Length>MaximumBookBytes)throw new ArgumentException("这本书超过内置阅读器的 50 MB 限制，请下载后打开。");
        using var archive=ZipFile.OpenRead(file);
        // These limits use the sizes the archive declares: at most 5,000 entries, each at most
        // MaximumBookBytes, and 200,000,000 bytes in total.
        if(archive.Entries.Count>5_000||archive.Entries.Any(entry=>entry.Length>MaximumBookBytes)||archive.Entries.Sum(entry=>entry.Length)>200_000_000)
            throw new ArgumentException("这本书解压后的内容超过内置阅读器限制。");
        foreach(var entry in archive.Entries)
        {
            cancellation.ThrowIfCancellationRequested();
            if(entry.Length>MaximumBookBytes||entry.FullName.StartsWith('/')||entry.FullName.Contains('\\')||entry.FullName.Contains(':')||entry.FullName.Split('/').Any(part=>part==".."))
                throw new ArgumentException("图书包含无法读取的路径或超大内容。");
            using var stream=entry.Open();
            var buffer=new byte[65_536];long total=0;int bytes;
            // Every entry is decompressed and counted, so an entry that yields more bytes than it
            // declares, or more than MaximumBookBytes, is rejected even when its declared size
            // passed.
            while((bytes=stream.Read(buffer))>0)
            {
                cancellation.ThrowIfCancellationRequested();
                total+=bytes;if(total>entry.Length||total>MaximumBookBytes)throw new ArgumentException("图书内容大小与目录不一致。");
            }
        }
        var container=archive.GetEntry("META-INF/container.xml")??throw new ArgumentException("这不是可识别的 EPUB 图书。");
        if(container.Length>1_000_000)throw new ArgumentException("图书目录过大。");
        using var input=container.Open();
        // DTDs are prohibited, no resolver is set and the document is capped at 1,000,000
        // characters, so the container cannot pull in outside content or grow without bound.
        using var reader=XmlReader.Create(input,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=1_000_000});
        var document=XDocument.Load(reader);
        // Takes the first element named rootfile in any namespace; its full-path must name an
        // entry that exists in the archive.
        var path=document.Descendants().FirstOrDefault(node=>node.Name.LocalName=="rootfile")?.Attribute("full-path")?.Value;
        if(path==null||archive.GetEntry(path)==null)throw new ArgumentException("图书缺少内容索引。");
    }
    public static JsonObject Position(string cfi,double percentage,long timestamp)
    {
        // A location must be at most 4,096 characters, wrapped as epubcfi(...), and free of
        // control characters.
        if(cfi.Length>4096||!cfi.StartsWith("epubcfi(",StringComparison.Ordinal)||!cfi.EndsWith(')')||cfi.Any(char.IsControl))throw new ArgumentException("阅读位置无法识别。");
        if(!double.IsFinite(percentage)||percentage is<0 or>1||timestamp<0)throw new ArgumentException("阅读进度无法识别。");
        return new JsonObject{["cfi"]=cfi,["pct"]=percentage,["ts"]=timestamp};
    }
    public static JsonObject MergePosition(JsonObject latest,string path,JsonObject position)
    {
        if(path.Length>2048||path.Length==0||path.StartsWith('/')||path.Contains('\\')||path.Contains(':')||path.Split('/').Contains("..")||!path.EndsWith(".epub",StringComparison.OrdinalIgnoreCase))throw new ArgumentException("图书路径无法识别。");
        var next=(latest.DeepClone()as JsonObject)!;
        var existing=(next[path]as JsonObject)?.DeepClone()as JsonObject??[];
        // A missing pct or ts becomes NaN or -1, which Position rejects, so an incomplete position
        // throws instead of being merged.
        var validated=Position(HoopWorkspaceApi.Text(position,"cfi",""),position["pct"]?.GetValue<double>()??double.NaN,position["ts"]?.GetValue<long>()??-1);
        // Only these three keys are copied, and each value is cloned because a JsonNode can belong
        // to only one parent.
        foreach(var key in new[]{"cfi","pct","ts"})existing[key]=validated[key]?.DeepClone();
        next[path]=existing;return next;
    }
}
public sealed record HoopReceipt(Guid Id,string Origin,string Conversation,string Capability,string Result,DateTimeOffset Date)
{
    public const string Unknown="未知能力，未执行";
    public const string NetworkPageOpened="已打开 Hoop 内的网络页面。尚未连接或断开网络，请在页面中决定。";
    public const string Opened="已打开。实际操作与权限由这台电脑的能力确认，尚未确认任务完成。";
    public const string NotOpened="未能打开。请在 apps 检查安装与系统权限后重试。";
    public const string TextExtracted="已从主人选取的图片中提取文字，加入待发送草稿。";
    public static HoopReceipt Create(string origin,string conversation,string capability,string result)=>new(Guid.NewGuid(),origin,conversation,capability,result,DateTimeOffset.UtcNow);
    /// <summary>
    /// Appended to a message after a blank line, with an instruction not to treat an opened
    /// interface as a finished task.
    /// </summary>
    public string Prompt()=>$"\n\n[这台电脑的执行回执：{Capability}。{Result} 不要把打开界面说成任务完成。]";
    public JsonObject ToJson()=>new()
    {
        ["capability"]=Capability,
        ["conversation"]=Conversation,
        ["date"]=Date.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ",CultureInfo.InvariantCulture),
        ["id"]=Id.ToString(),
        ["origin"]=Origin,
        ["result"]=Result
    };
    public static HoopReceipt FromJson(JsonElement value)
    {
        var identifier=HoopJson.Text(value,"id");
        // The id must parse as a Guid; the four text fields that follow are also required.
        if(identifier==null||!Guid.TryParse(identifier,out var id))throw new FormatException("receipt 的 id 无效");
        var origin=HoopJson.Text(value,"origin")??throw new FormatException("receipt 缺少 origin");
        var conversation=HoopJson.Text(value,"conversation")??throw new FormatException("receipt 缺少 conversation");
        var capability=HoopJson.Text(value,"capability")??throw new FormatException("receipt 缺少 capability");
        var result=HoopJson.Text(value,"result")??throw new FormatException("receipt 缺少 result");
        return new(id,origin,conversation,capability,result,Stamp(value));
    }
    private static readonly DateTimeOffset AppleEpoch=new(2001,1,1,0,0,0,TimeSpan.Zero);
    private static DateTimeOffset Stamp(JsonElement value)
    {
        var raw=HoopJson.Text(value,"date");
        // A text date with no offset is taken as UTC, and the result is always adjusted to UTC.
        if(raw!=null&&DateTimeOffset.TryParse(raw,CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal|DateTimeStyles.AdjustToUniversal,out var date))return date;
        // Otherwise a number counts seconds from 2001-01-01 UTC; for example, 86400 gives
        // 2001-01-02.
        if(HoopJson.Number(value,"date") is {} stamp)return AppleEpoch.AddSeconds(stamp);
        throw new FormatException("receipt 缺少 date");
    }
}
public sealed record HoopReleaseArtifact(string Target,string File,long Bytes,string Sha256);
}
