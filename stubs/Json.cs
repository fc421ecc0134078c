// Stand-in for org.json, part of Android, on System.Text.Json.
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Org.Json
{
	public class JSONException : Exception
	{
		public JSONException(string message) : base(message) { }
	}

	public class JSONObject : Java.Lang.Object
	{
		private readonly JsonObject Json = new JsonObject();

		public JSONObject() { }

		public JSONObject(string json)
		{
			try
			{
				Json = JsonNode.Parse(json) as JsonObject;
			}
			catch (JsonException) { Json = null; }
			if (Json == null)
			{
				throw new JSONException("Value " + json + " is not a JSON object");
			}
		}

		public string GetString(string name) => Json[name]?.ToString() ?? throw new JSONException("No value for " + name);

		/// <summary>
		/// Takes only strings; org.json's put also accepts numbers, booleans and objects.
		/// </summary>
		public JSONObject Put(string name, string value)
		{
			Json[name] = value;
			return this;
		}

		public override string ToString() => Json.ToJsonString();
	}
}
