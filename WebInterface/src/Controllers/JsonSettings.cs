/*
 * Provides the same JSON formatting in two forms, as serializer settings and as a ready
 * serializer. Both omit null properties, write property names in camelCase and format dates as
 * day/month/year with 24-hour time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebInterface.Controllers
{
    public class JsonSettings
    {
        public static JsonSerializerSettings JsonFormat
        {
            get
            {
                // A new object is built on each access, so a caller that changes it does not
                // affect other callers.
                return new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,

                    ContractResolver = new DefaultContractResolver
                    {
                        NamingStrategy = new CamelCaseNamingStrategy()
                    },

                    DateFormatString = "dd/MM/yyyy HH:mm:ss",
                };
            }
        }

        public static JsonSerializer JsonSerializerFormat
        {

            get
            {
                return new JsonSerializer
                {
                    NullValueHandling = NullValueHandling.Ignore,

                    ContractResolver = new DefaultContractResolver
                    {
                        NamingStrategy = new CamelCaseNamingStrategy()
                    },

                    DateFormatString = "dd/MM/yyyy HH:mm:ss",
                };
            }

        }
    }
}
