/*
 * Defines the JSON body that RopcgMiddleware writes: token on success, error on failure. Each
 * property is left out of the output when it is null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg {
    public class RopcgResponse {
        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public string Token { get; set; }

        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public string Error { get; set; }

        [JsonProperty("error_description", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorDescription { get; set; }
    } //RopcgResponse
} //Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg
