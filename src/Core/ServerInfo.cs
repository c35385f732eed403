/*
 * Carries the server details that /info returns. It converts to and from the Json dictionary shape
 * with the same lowercase keys both ways, so the server's ToJson output reads back through
 * FromJson.
 */
using System;
using System.Collections.Generic;

namespace Wolf
{
    /// <summary>Сведения о сервере и его наборе модов: ответ /info.</summary>
    public sealed class ServerInfo
    {
        public string Name = "";
        public string Version = "";
        public string Built = "";
        public string World = "";
        public int Slots;
        public int Port;
        public string Note = "";
        public string Vk = "";
        public List<string> Changes = new List<string>();

        public Dictionary<string, object> ToJson()
        {
            // Changes is copied into a List<object> so the Json writer sees a plain array of
            // strings.
            return new Dictionary<string, object>
            {
                { "name", Name }, { "version", Version }, { "built", Built }, { "world", World },
                { "slots", Slots }, { "port", Port }, { "note", Note }, { "vk", Vk },
                { "changes", Changes.ConvertAll(c => (object)c) }
            };
        }

        /// <summary>
        /// Missing or mistyped fields fall back to empty strings and zero through the Json readers;
        /// each change entry goes through Convert.ToString, so a null entry becomes an empty
        /// string.
        /// </summary>
        public static ServerInfo FromJson(Dictionary<string, object> d)
        {
            return new ServerInfo
            {
                Name = Json.Str(d, "name", ""), Version = Json.Str(d, "version", ""), Built = Json.Str(d, "built", ""),
                World = Json.Str(d, "world", ""), Slots = Json.Int(d, "slots", 0), Port = Json.Int(d, "port", 0),
                Note = Json.Str(d, "note", ""), Vk = Json.Str(d, "vk", ""),
                Changes = Json.Arr(d, "changes").ConvertAll(c => Convert.ToString(c))
            };
        }
    }
}
