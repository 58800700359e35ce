/*
 * Maps JSON elements onto message and model records, using an empty string or zero for missing
 * text and timestamps.
 */
using System.Text.Json; namespace HoopCore;
/// <summary>
/// Tokens is set from TerminalRunFold.UsageTotal only when a usage object is present; otherwise it
/// stays null.
/// </summary>
public sealed record HoopMessage(string Role,string Text,double Ts,double? Ms=null,long? Tokens=null){public bool Owner=>Role=="owner";public static HoopMessage FromJson(JsonElement value)=>new(HoopJson.Text(value,"role")??"",HoopJson.Text(value,"text")??"",HoopJson.Number(value,"ts")??0,HoopJson.Number(value,"ms"),HoopJson.Object(value,"usage") is { } usage?TerminalRunFold.UsageTotal(usage):null);}
public sealed record HoopModel(string Id,string Name,bool Available)
{public static HoopModel FromJson(JsonElement value)=>new(HoopJson.Text(value,"id")??"",HoopJson.Text(value,"name")??"",HoopJson.Flag(value,"available"));}
public sealed record HoopModels(IReadOnlyList<HoopModel> Models,string? DefaultModel)
{
public IReadOnlyList<HoopRunnerStatus> Runners{get;init;}=[];
public string? DefaultEffort{get;init;}
public static HoopModels FromJson(JsonElement value)
{
// Models that are not flagged as available are dropped.
var models=new List<HoopModel>(HoopJson.Array(value,"models").Select(HoopModel.FromJson).Where(model=>model.Available));
var defaultValue=HoopJson.Object(value,"default");
// The effort is kept only when it is fast, standard or deep; any other value becomes null. The
// default model name is taken as given.
return new HoopModels(models,defaultValue is {}item?HoopJson.Text(item,"model"):null){Runners=HoopRunnerStatus.List(value,"runners"),
DefaultEffort=defaultValue is {}model&&HoopJson.Text(model,"effort") is "fast" or "standard" or "deep"?HoopJson.Text(model,"effort"):null};
}}
