// Stand-in for SimpleJson's JsonObject: a string -> object dictionary that keeps insertion order and prints as compact JSON.
using System.Collections.Generic;

namespace SimpleJson
{
    public class JsonObject : OrderedDictionary<string, object>
    {
        public override string ToString()
        {
            return SimpleJson.SerializeObject(this);
        }
    }
}
