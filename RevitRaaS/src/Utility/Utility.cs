/*
 * Holds shared helpers. JSONHelper converts objects to and from UTF-8 JSON through
 * DataContractJsonSerializer. RevitAPIHelper lists the active document's views by name. Result
 * carries an outcome and a message, and its bool conversion is true on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Autodesk.Revit.UI;

namespace RevitRaaS.Utility
{
    /// <summary>
    /// Data-contract JSON, dictionaries written as plain objects.
    /// </summary>
    public static class JSONHelper
    {
        private static DataContractJsonSerializer Serializer(Type type)
        {
            // A new serializer is built on each call. The simple dictionary format writes a
            // dictionary as {"key":value} instead of an array of Key/Value objects.
            return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        }

        public static string ToJson(object value)
        {
            using (var stream = new MemoryStream())
            {
                // Serializes by the runtime type, so members of a derived class are written; a
                // null value throws at GetType.
                Serializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // The cast fails if the JSON does not deserialize to T.
                return (T)Serializer(typeof(T)).ReadObject(stream);
            }
        }
    }

    internal class RevitAPIHelper
    {
        private readonly UIApplication application;

        public RevitAPIHelper(UIApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// The 3D views of the current document by name.
        /// </summary>
        public IDictionary<string, ViewNameID> GetAll3DViews()
        {
            // Every view in the document is included. Two views with the same name make
            // ToDictionary throw.
            return application.ActiveUIDocument.Document.Views.ToDictionary(v => v.Name, v => new ViewNameID(v.Id, v.Name));
        }
    }

    public class Result
    {
        public bool Succeeded { get; private set; }

        public string Message { get; private set; }

        public static Result MakeError(string message)
        {
            return new Result { Succeeded = false, Message = message };
        }

        public static Result MakeSuccess()
        {
            return new Result { Succeeded = true, Message = "" };
        }

        /// <summary>
        /// True when the call failed, false on success.
        /// </summary>
        public static explicit operator bool(Result result)
        {
            // So `if ((bool)result)` enters its branch on an error.
            return !result.Succeeded;
        }
    }
}
