/*
 * Stores pending sync records per scope in a file encrypted for the current Windows user, and adds
 * small reader helpers: a global mouse-click filter, a probe that reads recording status from a
 * local WebSocket server, an opening-trace holder and a page-cache exception. ReaderSyncStore must
 * be opened before Save; a failed read clears the file path so later saves throw instead of
 * overwriting the unreadable file. RetryMigratedProgress changes Data in place, then saves, and
 * undoes its changes if saving fails.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Net.WebSockets;
using System.Drawing;
using System.Windows.Forms;
namespace CourseDocuments;
internal sealed record SyncAck(string Hash, string Response);
internal sealed class SyncData{public long Sequence{get;set;}public List<PendingSync>Pending{get;set;}=[];public List<SyncAck>Acknowledged{get;set;}=[];}
internal sealed class ReaderSyncStore
{
    private readonly string directory;
    /// <summary>
    /// Null until Open succeeds, and again after Close or a failed read; Save refuses to write
    /// while it is null.
    /// </summary>
    private string? file;
    public SyncData Data{get;private set;}=new();
    public ReaderSyncStore(string? directory=null)=>this.directory=directory??Path.Combine(ReaderProfile.Directory,"sync");
    public void Open(string scope)
    {
        Directory.CreateDirectory(directory);
        // Hex of the scope's SHA-256 gives a fixed 64-character, file-safe name, so the same scope
        // always reopens the same file.
        file=Path.Combine(directory,Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)))+".dat");
        // Reset first so a missing file opens as an empty store.
        Data=new();
        if(!File.Exists(file))return;
        // A null deserialization result is turned into IOException so it shares the catch below,
        // which leaves the file on disk untouched.
        try{Data=JsonSerializer.Deserialize<SyncData>(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser))??throw new IOException();}
        catch(Exception ex) when(ex is IOException or CryptographicException or JsonException){file=null;throw new IOException("本机待同步记录无法读取，已保留原文件，请先修复后重试。");}
    }
    public void Save()
    {
        if(file==null)throw new IOException("本机同步记录尚未就绪。");
        // Writes to a unique temp file and then replaces the target, so an interrupted write keeps
        // the previous file; finally removes the temp file if the write or move failed.
        string part=file+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{File.WriteAllBytes(part,ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(Data),null,DataProtectionScope.CurrentUser));File.Move(part,file,true);}
        finally{if(File.Exists(part))File.Delete(part);}
    }
    public void Close(){file=null;Data=new();}
    public void RetryMigratedProgress()
    {
        List<PendingSync>restored=new();
        // Only progress uploads that were marked with this exact error are candidates.
        foreach(PendingSync item in Data.Pending.Where(p=>p.Route=="/api/reader/learning/progress"&&p.Error== "同步设备或序号无效"))
        {
            // A body that is not valid JSON is skipped and keeps its error.
            try
            {
                using JsonDocument body=JsonDocument.Parse(item.Body);JsonElement root=body.RootElement;
                // Requires a non-empty string clientStreamId and an integer clientSequence from 1
                // to 2^53−1; for example 0, -3 or 1.5 are rejected.
                if(root.ValueKind==JsonValueKind.Object&&root.TryGetProperty("clientStreamId",out JsonElement stream)&&stream.ValueKind==JsonValueKind.String&&!string.IsNullOrEmpty(stream.GetString())&&root.TryGetProperty("clientSequence",out JsonElement sequence)&&sequence.ValueKind==JsonValueKind.Number&&sequence.TryGetInt64(out long value)&&value>0&&value<=9007199254740991)restored.Add(item);
            }
            catch(JsonException){}
        }
        if(restored.Count==0)return;
        // Clearing the error makes the entries eligible for sending again.
        foreach(PendingSync item in restored)item.Error="";
        // On save failure the error text is restored before rethrowing, so memory matches what is
        // on disk.
        try{Save();}catch{foreach(PendingSync item in restored)item.Error="同步设备或序号无效";throw;}
    }
}
internal sealed record NetworkReadingTarget(string Token,DocumentItem Document,int Version,int Pages,PageAnchor Anchor,double[] Ratios);
internal sealed class NoteOutsideClickFilter:IMessageFilter
{
    private Action<Point> clicked;
    public NoteOutsideClickFilter(Action<Point> clicked)=>this.clicked=clicked;
    /// <summary>
    /// Fires for left-button, right-button and title-bar left-button presses; returning false lets
    /// every message continue normally.
    /// </summary>
    public bool PreFilterMessage(ref Message m){if(m.Msg is 0x0201 or 0x0204 or 0x00A1)clicked(Cursor.Position);return false;}
}
internal static class ReaderObsStatus
{
    internal static async Task<(string Code,bool?Streaming,bool?Paused)>Read(Uri endpoint,Func<bool>ownsEndpoint,CancellationToken cancellation)
    {
        if(endpoint.Scheme!="ws"||endpoint.Host!="127.0.0.1"||endpoint.AbsolutePath!="/"||endpoint.Query.Length>0||endpoint.UserInfo.Length>0||!ownsEndpoint())return("endpoint_unverified",null,null);
        // Cancellation maps to status_timeout; any other failure, including a missing JSON
        // property, maps to status_unavailable. The socket uses no proxy or cookies.
        try
        {
            using ClientWebSocket socket=new();socket.Options.Proxy=null;socket.Options.Cookies=null;socket.Options.SetRequestHeader("Origin","http://127.0.0.1");
            await socket.ConnectAsync(endpoint,cancellation);
            using(JsonDocument hello=await Receive(socket,cancellation))
            {
                JsonElement data=hello.RootElement;
                // The first message must be a hello with op 0 and rpcVersion at least 1.
                if(data.GetProperty("op").GetInt32()!=0||data.GetProperty("d").GetProperty("rpcVersion").GetInt32()<1)return("invalid_status",null,null);
                // Servers that ask for authentication are reported rather than answered.
                if(data.GetProperty("d").TryGetProperty("authentication",out _))return("authentication_required",null,null);
                await Send(socket,new{op=1,d=new{rpcVersion=1,eventSubscriptions=0}},cancellation);
            }
            // The identified reply must be op 2 and agree on version 1.
            using(JsonDocument ready=await Receive(socket,cancellation)){if(ready.RootElement.GetProperty("op").GetInt32()!=2||ready.RootElement.GetProperty("d").GetProperty("negotiatedRpcVersion").GetInt32()!=1)return("invalid_status",null,null);}
            string requestId=Guid.NewGuid().ToString("N");
            await Send(socket,new{op=6,d=new{requestType="GetRecordStatus",requestId}},cancellation);
            using JsonDocument response=await Receive(socket,cancellation);JsonElement root=response.RootElement,message=root.GetProperty("d");
            // The response must be op 7, echo the request id and type, and report success with
            // code 100.
            if(root.GetProperty("op").GetInt32()!=7||message.GetProperty("requestId").GetString()!=requestId||message.GetProperty("requestType").GetString()!="GetRecordStatus"||message.GetProperty("requestStatus").GetProperty("result").ValueKind!=JsonValueKind.True||message.GetProperty("requestStatus").GetProperty("code").GetInt32()!=100||!ownsEndpoint())return("invalid_status",null,null);
            JsonElement status=message.GetProperty("responseData");
            // A missing or non-boolean field yields null, which the next check rejects.
            static bool?Read(string name,JsonElement status)=>status.TryGetProperty(name,out JsonElement value)&&value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
            bool?streaming=Read("outputActive",status),paused=Read("outputPaused",status);
            // Not streaming but paused is contradictory and treated as invalid.
            if(!streaming.HasValue||!paused.HasValue||(streaming==false&&paused==true))return("invalid_status",null,null);
            return("obs_status",streaming,paused);
        }catch(OperationCanceledException){return("status_timeout",null,null);}
        catch{return("status_unavailable",null,null);}
    }
    private static async Task Send(ClientWebSocket socket,object message,CancellationToken cancellation)=>await socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(message)),WebSocketMessageType.Text,true,cancellation);
    private static async Task<JsonDocument>Receive(ClientWebSocket socket,CancellationToken cancellation)
    {
        using MemoryStream bytes=new();byte[] buffer=new byte[4096];
        WebSocketReceiveResult result;
        do
        {
            result=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),cancellation);
            // Binary or close frames, and messages over 16384 bytes in total, throw and end up as
            // status_unavailable.
            if(result.MessageType!=WebSocketMessageType.Text||bytes.Length+result.Count>16384)throw new IOException();
            bytes.Write(buffer,0,result.Count);
        }while(!result.EndOfMessage);
        return JsonDocument.Parse(bytes.ToArray());
    }
}
internal sealed class ReaderOpeningTrace
{
    public readonly string Id=Guid.NewGuid().ToString("N"),Document,Token;
    /// <summary>
    /// Milliseconds since system start, taken when the trace is created.
    /// </summary>
    public readonly long Started=Environment.TickCount64;
    public int Generation;
    public long Checks,Open,Plan,Decode;
    public ReaderOpeningTrace(string document,string token){Document=document;Token=token;}
}
internal sealed class PageBufferExpiredException :IOException
{
    public PageBufferExpiredException():base("页面缓存已失效，请重新下载。"){}
}
