/*
 * Helpers that advance a Newtonsoft JsonTextReader by one token, throwing if input ends, so
 * callers can parse expected tokens and loop over arrays.
 */
using System;
using System.Runtime.CompilerServices;
using GarsaNo;
using Newtonsoft;
using Newtonsoft.Json;

namespace Sia {
    static class JsonUtil {
        public static object? ReadToken(JsonTextReader reader, JsonToken token) {
            if (!reader.Read())
                throw new Exception($"Premature end of file exptecting {token}");
            if (reader.TokenType != token)
                throw new Exception($"Invalid JSON token {reader.TokenType} exptected {token}");
            return reader.Value;
        }

        /// <summary>
        /// False on EndArray; otherwise the reader rests on the element's first token for the
        /// caller.
        /// </summary>
        internal static bool MoreArray(JsonTextReader reader) {
            if (!reader.Read())
                throw new Exception($"Premature end of file exptecting element or end of array");
            if (reader.TokenType == JsonToken.EndArray)
                return false;
            return true;
        }
    }
}
