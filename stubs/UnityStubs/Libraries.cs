// Stand-ins for EasyUI's toast, SocketIOUnity (a Unity wrapper of SocketIOClient) and
// SocketIOClient.Newtonsoft.Json's serializer, which no package registry here serves.
using System;
using System.Collections.Generic;
using SocketIOClient.JsonSerializer;

namespace EasyUI.Toast
{
    public static class Toast
    {
        public static void Show(string text, float duration) => Console.WriteLine("Toast: " + text);
    }
}

namespace EasyUI.Progress
{
    /// <summary>Only here so that the namespace the scripts name exists.</summary>
    public static class Progress { }
}

public class SocketIOUnity : SocketIOClient.SocketIO
{
    public SocketIOUnity(Uri uri, SocketIOClient.SocketIOOptions options) : base(uri, options) { }

    public void Emit(string eventName) => _ = EmitAsync(eventName);
}

namespace SocketIOClient.Newtonsoft.Json
{
    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        public JsonSerializeResult Serialize(object[] data) =>
            new JsonSerializeResult { Json = global::Newtonsoft.Json.JsonConvert.SerializeObject(data), Bytes = new List<byte[]>() };

        public T Deserialize<T>(string json) => global::Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);

        public T Deserialize<T>(string json, IList<byte[]> incomingBytes) => Deserialize<T>(json);
    }
}
