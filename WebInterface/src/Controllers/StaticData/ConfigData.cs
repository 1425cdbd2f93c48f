/*
 * Serves fixed lookup lists from Const as JSON for the web front end, one GET endpoint per
 * configuration screen. Each endpoint builds a JObject whose named arrays hold one {value, label}
 * object per entry of a Const collection, in that collection's enumeration order. The endpoints
 * share no state and can be called in any order.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using System.Linq;
using WebReceiverCore;

namespace WebInterface.Controllers.StaticData
{
    /// <summary>
    /// Combined with the method templates, the routes are api/static/zones, api/static/partitions,
    /// api/static/users and api/static/pgm.
    /// </summary>
    [Route("api/static")]
    [ApiController]
    [Produces("application/json")]
    public class ConfigData : Controller
    {
        /// <summary>
        /// Returns arrays tipo, modoAlarme and zonaPorFio. Each pair's Key becomes value and its
        /// Value becomes label.
        /// </summary>
        [HttpGet("zones")]
        public IActionResult GetZones()
        {
            dynamic configZones = new JObject();
            configZones.tipo = new JArray();
            // ElementAt(i) walks the collection to position i, so item order matches enumeration
            // order. An empty collection still yields the property, as an empty array.
            for (int i = 0; i < Const.TIPO_ARRAY_WEB.Count; i++)
            {
                // A fresh JObject per entry means the two Add calls never repeat a property name,
                // so Add cannot fail on a duplicate key.
                dynamic item = new JObject();
                item.Add("value", Const.TIPO_ARRAY_WEB.ElementAt(i).Key);
                item.Add("label", Const.TIPO_ARRAY_WEB.ElementAt(i).Value);
                configZones.tipo.Add(item);
            }

            configZones.modoAlarme = new JArray();
            for (int i = 0; i < Const.ZONE_ALARM_MODE_WEB.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.ZONE_ALARM_MODE_WEB.ElementAt(i).Key);
                item.Add("label", Const.ZONE_ALARM_MODE_WEB.ElementAt(i).Value);
                configZones.modoAlarme.Add(item);
            }

            configZones.zonaPorFio = new JArray();
            for (int i = 0; i < Const.ZONE_WIRE_MODE_WEB.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.ZONE_WIRE_MODE_WEB.ElementAt(i).Key);
                item.Add("label", Const.ZONE_WIRE_MODE_WEB.ElementAt(i).Value);
                configZones.zonaPorFio.Add(item);
            }

            return Ok(configZones);
        }

        /// <summary>
        /// Returns a single array, autoArmModes, built with the same Key-to-value, Value-to-label
        /// mapping.
        /// </summary>
        [HttpGet("partitions")]
        public IActionResult GetPartitions()
        {
            dynamic configPartitions = new JObject();
            configPartitions.autoArmModes = new JArray();
            for (int i = 0; i < Const.AUTO_ARME_WEB.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.AUTO_ARME_WEB.ElementAt(i).Key);
                item.Add("label", Const.AUTO_ARME_WEB.ElementAt(i).Value);
                configPartitions.autoArmModes.Add(item);
            }

            return Ok(configPartitions);
        }

        /// <summary>
        /// Returns three arrays, permissions, permissions2 and remote, each drawn from its own
        /// Const collection.
        /// </summary>
        [HttpGet("users")]
        public IActionResult GetUsers()
        {
            dynamic configUsers = new JObject();
            configUsers.permissions = new JArray();
            for (int i = 0; i < Const.PERMISSION_MASK_WEB.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.PERMISSION_MASK_WEB.ElementAt(i).Key);
                item.Add("label", Const.PERMISSION_MASK_WEB.ElementAt(i).Value);
                configUsers.permissions.Add(item);
            }

            configUsers.permissions2 = new JArray();
            for (int i = 0; i < Const.PERMISSION2_MASK_WEB.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.PERMISSION2_MASK_WEB.ElementAt(i).Key);
                item.Add("label", Const.PERMISSION2_MASK_WEB.ElementAt(i).Value);
                configUsers.permissions2.Add(item);
            }

            configUsers.remote = new JArray();
            for (int i = 0; i < Const.FUNC_CR_BUTTON_WEB.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.FUNC_CR_BUTTON_WEB.ElementAt(i).Key);
                item.Add("label", Const.FUNC_CR_BUTTON_WEB.ElementAt(i).Value);
                configUsers.remote.Add(item);
            }

            return Ok(configUsers);
        }

        /// <summary>
        /// Returns four arrays. eventCode maps Key and Value as the other endpoints do.
        /// pgmActivation, pgmOptions and pgmAssign instead use each entry's Value for both fields,
        /// with the label title-cased.
        /// </summary>
        [HttpGet("pgm")]
        public IActionResult GetPGM()
        {
            dynamic configPGM = new JObject();
            configPGM.eventCode = new JArray();
            for (int i = 0; i < Const.EVENT_CODE.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.EVENT_CODE.ElementAt(i).Key);
                item.Add("label", Const.EVENT_CODE.ElementAt(i).Value);
                configPGM.eventCode.Add(item);
            }

            configPGM.pgmActivation = new JArray();
            for (int i = 0; i < Const.PGM_ACTIVATION_MODE.Count; i++)
            {
                dynamic item = new JObject();
                // Value, not Key, becomes the submitted value here, so a client posts back the
                // text rather than the collection key.
                item.Add("value", Const.PGM_ACTIVATION_MODE.ElementAt(i).Value);
                // ToTitleCase uses the server's current culture and leaves all-uppercase words
                // unchanged. For example, "pulse mode" becomes "Pulse Mode", while "PGM" stays
                // "PGM".
                var label = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Const.PGM_ACTIVATION_MODE.ElementAt(i).Value);
                item.Add("label", label);
                configPGM.pgmActivation.Add(item);
            }

            configPGM.pgmOptions = new JArray();
            for (int i = 0; i < Const.PGM_OPTIONS.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.PGM_OPTIONS.ElementAt(i).Value);
                var label = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Const.PGM_OPTIONS.ElementAt(i).Value);
                item.Add("label", label);
                configPGM.pgmOptions.Add(item);
            }

            configPGM.pgmAssign = new JArray();
            for (int i = 0; i < Const.PGM_ASSIGN.Count; i++)
            {
                dynamic item = new JObject();
                item.Add("value", Const.PGM_ASSIGN.ElementAt(i).Value);
                var label = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Const.PGM_ASSIGN.ElementAt(i).Value);
                item.Add("label", label);
                configPGM.pgmAssign.Add(item);
            }


            // Ok wraps the JObject in a 200 response. The JSON property names are the dynamic
            // member names exactly as written above.
            return Ok(configPGM);
        }
    }
}
