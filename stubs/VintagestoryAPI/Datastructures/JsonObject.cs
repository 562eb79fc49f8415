// Stand-in of the game engine's API, written from the mod's calls: only what the mod uses.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures;

// A view over a Newtonsoft token; a missing key gives a JsonObject that does not exist (never null).
public class JsonObject
{
    readonly JToken token;
    public JsonObject(JToken token) { this.token = token; }
    public JToken Token => token;
    public bool Exists => token != null;
    public JsonObject this[string key] => new JsonObject(token is JObject obj ? obj[key] : null);
    public T AsObject<T>(T defaultValue = default) => token == null || token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>();
}
