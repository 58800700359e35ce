/*
 * Builds a memory-discussion request from the selected memory copy and the owner's question, with
 * a length cap on each field.
 */
using System.Text.Json.Nodes; namespace HoopCore;
public static class HoopMemoryDiscussion{
/// <summary>
/// If the cut would end on a high surrogate, one fewer character is kept. For example, a limit of
/// 1200 with a high surrogate at index 1199 keeps 1199 characters.
/// </summary>
static string Limit(string value,int length){if(value.Length>length)return value[..(char.IsHighSurrogate(value[length-1])?length-1:length)];return value;}
public static JsonObject Request(JsonObject selected,string request){if(HoopWorkspaceApi.Text(selected,"id","").Length==0||string.IsNullOrWhiteSpace(request))throw new ArgumentException("请选择一条副本，并填写希望讨论的问题。");
return new JsonObject{["purpose"]="memory",["instruction"]="主人正在 /memory 整理一条记忆副本。只提出简短、可逆的建议；不得修改、删除、收割或猜测任何未提供的记忆。告诉主人应按哪一个界面按钮亲自确认。\n\n主人请求："+Limit(request.Trim(),1200),
["input"]="副本 id："+Limit(HoopWorkspaceApi.Text(selected,"id",""),200)+"\n来源："+Limit(HoopWorkspaceApi.Text(selected,"source","?"),200)+"\n标题："+Limit(HoopWorkspaceApi.Text(selected,"title",""),500)+"\n内容：\n"+Limit(HoopWorkspaceApi.Text(selected,"text",""),28000)};
}}
