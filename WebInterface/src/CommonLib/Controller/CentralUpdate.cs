/*
 * Carries an id and an apelido string, which Json.NET reads and writes as idCentral and apelido.
 */
using Newtonsoft.Json;

namespace CommonLib.Controller
{
    public struct CentralUpdate
    {
        [JsonProperty(PropertyName = "idCentral")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "apelido")]
        public string Apelido { get; set; }
    }
}
