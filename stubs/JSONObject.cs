// A small working replacement of the outside JSONObject class: a flat JSON object whose text and
// string escaping come from Newtonsoft.Json.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class JSONObject
{
    readonly JObject fields = new JObject();

    public JSONObject(Action<JSONObject> builder)
    {
        builder(this);
    }

    public void AddField(string key, string value)
    {
        fields[key] = value;
    }

    public override string ToString()
    {
        return fields.ToString(Formatting.None);
    }
}
