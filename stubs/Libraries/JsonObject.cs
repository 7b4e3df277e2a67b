// Stand-in for the platform's Windows.Data.Json.JsonObject, which this machine does not have.
// It runs on System.Text.Json and holds only the members that NetworkTask calls.
using System;
using System.Text.Json;

namespace Windows.Data.Json
{
    public class JsonObject
    {
        private readonly JsonElement element;

        private JsonObject(JsonElement element)
        {
            this.element = element;
        }

        /// <summary>
        /// Parses text whose root is a JSON object; throws on anything else.
        /// </summary>
        public static JsonObject Parse(string input)
        {
            JsonElement root = JsonDocument.Parse(input).RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("The JSON text is not an object");
            }
            return new JsonObject(root);
        }

        /// <summary>
        /// The named member, which must be an object; throws when it is missing or is not one.
        /// </summary>
        public JsonObject GetNamedObject(string name)
        {
            JsonElement value = element.GetProperty(name);
            if (value.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException(name + " is not a JSON object");
            }
            return new JsonObject(value);
        }

        public bool GetNamedBoolean(string name)
        {
            return element.GetProperty(name).GetBoolean();
        }

        public string GetNamedString(string name)
        {
            return element.GetProperty(name).GetString();
        }
    }
}
