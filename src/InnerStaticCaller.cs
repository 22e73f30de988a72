using Newtonsoft.Json;

namespace System.Data.SQLiteCipher
{
    /// <summary>
    /// Static helpers that the writers call.
    /// </summary>
    internal static class InnerStaticCaller
    {
        /// <summary>
        /// The value's JSON text, as Newtonsoft.Json writes it.
        /// </summary>
        public static string GetJsonString(object value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }
}
