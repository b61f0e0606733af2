/*
 * Models a JSON envelope: commands go out as token, cmd and data, and responses come back as
 * retCode, retMsg and data. A response can be deserialized into JsonResponse<T> directly or
 * through JsonResponseConverter, which fills retCode and retMsg first and an object-valued data
 * second. BuildJsonResponse instead flattens a JObject's data into a string dictionary.
 * ParsedRetCode turns the raw numeric code into a ToucanDevice.ApiResponseCode value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenvaRex.Devices.JSON
{
    #region JSON Response
    internal class JsonResponse<T>
    {
        #region Constants
        /// <summary>
        /// Key under which BuildJsonResponse stores the raw data text when flattening yields no
        /// attributes.
        /// </summary>
        public const string OriginalStringKey = "originalString";

        internal const string DataProperty = "data";
        internal const string RetCodeProperty = "retCode";
        internal const string RetMsgProperty = "retMsg";
        #endregion

        #region Properties
        [JsonProperty(DataProperty)]
        public T Data { get; private set; }
        [JsonProperty(RetCodeProperty)]
        public Int32 RetCode { get; private set; }

        /// <summary>
        /// Any code not defined in ApiResponseCode comes back as UnknownResponseCode rather than as
        /// an out-of-range enum value.
        /// </summary>
        public ToucanDevice.ApiResponseCode ParsedRetCode
        {
            get
            {
                if (Enum.IsDefined(typeof(ToucanDevice.ApiResponseCode), RetCode))
                {
                    return (ToucanDevice.ApiResponseCode)RetCode;
                }
                else
                {
                    return ToucanDevice.ApiResponseCode.UnknownResponseCode;
                }
            }
        }

        [JsonProperty(RetMsgProperty)]
        public String Message { get; private set; }
        #endregion // Properties

        #region Initialization
        /// <summary>
        /// Json.NET matches these parameter names to the retCode, retMsg and data keys; a missing
        /// or null retMsg becomes an empty string, so Message starts non-null.
        /// </summary>
        [JsonConstructor]
        public JsonResponse(Int32 retCode, String retMsg, T data)
        {
            RetCode = retCode;
            Data = data;
            Message = retMsg ?? String.Empty;
        }

        /// <summary>
        /// JsonResponseConverter builds the instance through Activator.CreateInstance, which needs
        /// this parameterless constructor.
        /// </summary>
        public JsonResponse()
        {
            RetCode = 0;
            Data = default(T);
            Message = String.Empty;
        }
        #endregion // Initialization

        #region  Operators

        #endregion // Operators

        #region Overrides

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
        #endregion // Overrides
        #region Static Methods
        public static JsonResponse<T> Deserialize(string json, JsonSerializerSettings settings = null)
        {
            return JsonConvert.DeserializeObject<JsonResponse<T>>(json, settings);
        }
        #endregion
    }
    #endregion

    #region JSON Extensions

    internal static class JsonExtensions
    {
        /// <summary>
        /// Walks the data portion of the JSON packet, adding each leaf property to the array of objects for display
        /// in the error message view.
        /// </summary>
        /// <param name="response">The container object at the root of the Json data packet.</param>
        /// <param name="filter">(Optional) The filter object.</param>
        /// <returns>A new response object.</returns>
        public static JsonResponse<Dictionary<String, String>> BuildJsonResponse(this JObject response, Parse.JsonDataParse.FilterDelegate filter = null)
        {
            // A JSON null data value still yields a token here; only a missing key gives null and
            // an empty payload.
            JToken data = response["data"];
            Dictionary<String, String> payload;

            if (data == null)
            {
                payload = new Dictionary<String, String>();
            }
            else
            {
                // "data" has four characters, so 5 is passed as the second argument.
                payload = Parse.JsonDataParse.GetAttributesForChildren(data, JsonResponse<byte[]>.DataProperty.Length + 1, -1, filter);
                
                // When flattening finds nothing, the payload keeps the raw text instead: "data":
                // 42 gives originalString "42", and "data": null gives an empty string.
                if (payload.Count == 0)
                {
                    payload.Add(JsonResponse<Dictionary<String, String>>.OriginalStringKey, 
                        data.HasValues ? data.ToString() :
                        data.Type != JTokenType.Null ? data.ToString() : String.Empty
                        );
                }
            }

            // retMsg may be null here; the constructor replaces it with an empty string.
            return new JsonResponse<Dictionary<String, String>>(response["retCode"].Value<Int32>(), response["retMsg"].Value<String>(), payload);
        }
    }
    #endregion

    #region JSON Command

    internal class JsonCommand
    {
        #region Properties
        [JsonProperty("token")]
        public String Token { get; private set; }
        [JsonProperty("data")]
        public Object Data { get; private set; }
        [JsonProperty("cmd")]
        public String Command { get; private set; }
        #endregion // Properties

        #region Initialization
        /// <summary>
        /// Null arguments become empty strings and an empty dictionary, so the serialized command
        /// carries "" and {} rather than null.
        /// </summary>
        public JsonCommand(String token, String command, Object data = null)
        {
            Token = token ?? "";
            Data = data ?? new Dictionary<String, String>();
            Command = command ?? "";
        }

        #endregion // Initialization

        #region Operators

        #endregion

        #region Overrides
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
        #endregion // Overrides
        #region Static Methods
        #endregion
    }
    #endregion

    internal class JsonResponseConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches every closed JsonResponse<T>, whatever T is.
            return objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(JsonResponse<>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jsonObject = JObject.Load(reader);
            
            //Remove the data property
            JProperty data = jsonObject.Property(JsonResponse<object>.DataProperty);
            // Only a data value whose text starts with "{", such as an object, is lifted out for
            // the second pass; arrays, numbers and null stay in place and are set by the first
            // Populate.
            if (data != null && data.Value.ToString().StartsWith("{"))
            {
                data.Remove();
            }
            else
            {
                data = null;
            }

            // Data starts at default(T) and Message at an empty string until Populate overwrites
            // them.
            Object value = Activator.CreateInstance(objectType);

            //Serialize the rest of the response
            serializer.Populate(jsonObject.CreateReader(), value);

            try
            {
                //Serialize the data as a property
                if (data != null)
                {
                    // Wrapping the removed property in a new JObject gives {"data": ...}, so this
                    // Populate sets only Data; if it throws, the exception is discarded and Data
                    // keeps its default.
                    var dataObj = new JObject(data);
                    serializer.Populate(dataObj.CreateReader(), value);
                }
            }
            catch { }


            return value;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
