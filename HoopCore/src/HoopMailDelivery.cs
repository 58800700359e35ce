/*
 * Builds delivery receipts tied to a SHA-256 fingerprint of recipients, subject, body and
 * attachments, so a later send of identical content can be flagged for review.
 */
using System.Security.Cryptography; using System.Text.Json.Nodes; namespace HoopCore;
public static class HoopMailDelivery{
/// <summary>
/// The keys are copied in a fixed order, with missing ones stored as null, so equal content always
/// serializes and hashes the same way.
/// </summary>
static string Fingerprint(JsonObject payload){var material=new JsonObject();foreach(var key in new[]{"to","cc","bcc","subject","body","attachments"})material[key]=payload[key]?.DeepClone();return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material.ToJsonString())));}
public static JsonObject Receipt(JsonObject payload,string state){if(state is not("sending"or"uncertain"or"accepted"or"partial"))throw new ArgumentException("Unknown delivery receipt");
return new JsonObject{["fingerprint"]=Fingerprint(payload),["state"]=state,["ts"]=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()};}
public static bool RequiresReview(JsonObject? receipt,JsonObject payload)=>receipt is not null&&HoopWorkspaceApi.Text(receipt,"fingerprint","")==Fingerprint(payload)&&HoopWorkspaceApi.Text(receipt,"state","") is "sending" or "uncertain" or "accepted" or "partial";}
