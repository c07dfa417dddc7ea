using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    public static class JsonSerializationHelpers
    {
        /// <summary>
        /// json parser that won't throw
        /// 
        /// on failure this routine prints a message to the debug output window and returns 
        /// 'new T()'
        /// 
        /// this is useful when working with buggy servers that 
        /// produce bad data that still parses as valid json but then
        /// fails our own json format validator.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <param name="converters"></param>
        /// <returns></returns>
        public static T ParseFromStringNoThrow<T>(string json, params JsonConverter[] converters) where T: new()
        {
            try
            {
                T ret = JsonConvert.DeserializeObject<T>(json, converters);

                // A null literal or empty input deserializes to null rather than throwing, so it
                // gets the default instance too.
                if (ret is null)
                {
                    // didn't seem to parse as a valid (empty) object. 
                    // Still return a default, no use
                    // crashing here when we can actually run.

                    return new T();
                }

                return ret;
            }
            catch (Exception e)
            {
                // Builds a throwaway instance only to get the type name for the trace line.
                Trace.WriteLine("caught exception while parsing json string for type: " + new T().GetType().FullName);
                Trace.WriteLine("full json follows:");
                Trace.WriteLine(json);

                // The exception is only logged and never rethrown to the caller.
                exceptionLogger.logException(e);

                // no throw version, return a default instead!
                return new T();
            }
        }

        public static T ParseFromStringNoThrowDefaultOnFail<T>(string json, params JsonConverter[] converters) where T : new()
        {
            try
            {
                T ret = JsonConvert.DeserializeObject<T>(json, converters);

                // Null input still yields new T() here; only a thrown parse error yields
                // default(T).
                if (ret is null)
                {
                    // didn't seem to parse as a valid (empty) object. 
                    // Still return a default, no use
                    // crashing here when we can actually run.

                    return new T();
                }

                return ret;
            }
            catch (Exception e)
            {
                Trace.WriteLine("caught exception while parsing json string for type: " + new T().GetType().FullName);
                Trace.WriteLine("full json follows:");
                Trace.WriteLine(json);

                exceptionLogger.logException(e);

                // no throw version, return a default instead!
                return default(T);
            }
        }


        public static T ParseFromStringNoThrowNullOnFail<T>(string json, params JsonConverter[] converters) where T : new()
        {
            try
            {
                T ret = JsonConvert.DeserializeObject<T>(json, converters);

                // Same as the other variants: null parse results become new T(), so a caller only
                // sees null after an exception.
                if (ret is null)
                {
                    // didn't seem to parse as a valid (empty) object. 
                    // Still return a default, no use
                    // crashing here when we can actually run.

                    return new T();
                }

                return ret;
            }
            catch (Exception e)
            {
                Trace.WriteLine("caught exception while parsing json string for type: " + new T().GetType().FullName);
                Trace.WriteLine("full json follows:");
                Trace.WriteLine(json);

                exceptionLogger.logException(e);

                // no throw version, return a default instead!
                return default(T);
            }
        }


        /// <summary>
        /// given an object, strip the default padding and indentation from it's
        /// json serialization and return that as a hash string
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        public static string CalculateHashUsingJsonSerializer(object target)
        {
            // Formatting.None keeps the text and hash stable regardless of indentation. Property
            // order still follows serialization order, so reordering members changes the hash.
            var serializedJsonString = JsonConvert.SerializeObject(target, Formatting.None);

            using (var hasher = MD5.Create())
            {
                // Produces 32 lowercase hex characters, e.g. the 16 MD5 bytes 0x0A 0xFF ... become
                // "0aff...".
                return BitConverter.ToString(hasher.ComputeHash(Encoding.UTF8.GetBytes(serializedJsonString))).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// do a deep clone of target using json serialization
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="target"></param>
        /// <returns></returns>
        public static T DeepCloneUsingJsonSerialization<T>(this T target)
        {
            // Only members the serializer writes and reads survive the copy; ignored or non-public
            // members come back at their defaults.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(target, Formatting.Indented));
        }

        /// <summary>
        /// parse the json .. return the top level exception string if any
        /// exception
        /// </summary>
        /// <returns></returns>
        public static string CheckJsonSanity<T>(string json)
        {
            try
            {
                JsonConvert.DeserializeObject<T>(json);
                // An empty string means the text parsed; any other value is the exception message.
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public static string CheckJsonFileSanity<T>(string jsonFile)
        {
            try
            {
                // A missing file is reported as a message rather than an exception.
                if (File.Exists(jsonFile) == false) return "json file not found. Expected path: " + jsonFile;
                JsonConvert.DeserializeObject<T>(File.ReadAllText(jsonFile));
                return "";
            }
            catch (Exception e)
            {
                // Appends the path so callers checking several files can tell which one failed.
                return e.Message + " File: " + jsonFile;
            }
        }
    }
}
