/*
 * Holds the request path at which RopcgMiddleware answers token requests.
 */
namespace Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg {
    public class RopcgOptions {
        public string TokenPath { get; set; }
    } //RopcgOptions
} //Oblatix.ManicTime.Server.Authentication.ManicTime.Ropcg
