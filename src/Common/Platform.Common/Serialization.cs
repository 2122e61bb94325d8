/*
 * Extension methods that turn any object into JSON and back with Newtonsoft.Json's default
 * settings.
 */
namespace SolviLix.Platform.Common
{
    using Newtonsoft.Json;

    public static class Serialization
    {
        public static string ToStringContract(this object value) => JsonConvert.SerializeObject(value);

        public static T Deserialize<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
