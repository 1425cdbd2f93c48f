/*
 * Reads and updates three flags held in the shared settings, for administrators only: whether
 * WebReceiver starts with Windows, and whether Paradox events 412 and 354 are discarded. Set casts
 * all three values, assigns them and commits. It triggers WebInterface.Reset only when the startup
 * flag changed.
 */
using System;
using System.Net.Sockets;

using CommonLib.Settings;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.DependencyInjection;
using Lorrevio.CommonLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Authorization;
using WebInterface.WebSocketComm;
using System.Security.Claims;

namespace WebInterface.Controllers {
    [Route("api/settings/webreceiv")]
    [ApiController]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "Administrador")]
    [Produces("application/json")]
    public class WebReceiverController : Controller {

        [HttpGet]
        public IActionResult Get() {

            try {
                Settings settings = Settings.GetInstance();

                // A dynamic JObject lets the keys be set as properties, and "inicializaWebxWin"
                // matches the key that Set reads.
                dynamic json = new JObject();
                json.inicializaWebxWin = settings.InicializaWbxWin;
                json.descartaEvt412Paradox = settings.DescartaEvt412Paradox;
                json.descartaEvt354Paradox = settings.DescartaEvt354Paradox;

                return Ok(json);

            }
            catch (InternalException ex) {
                return InternalExceptionResponse.GetResponse(ex);
            }
        }

        [HttpPost("update")]
        public IActionResult Set(dynamic json) {
            
            try {
                bool configChanged = false;

                // Only the startup flag is checked for presence, and the two discard flags are
                // left to the casts below.
                if (!json.ContainsKey("inicializaWebxWin")) {
                    throw new InternalException("Informe se o WebReceiver irá inicializar com o Windows");
                }

                bool iniciaWindows;
                bool descarta412;
                bool descarta354;
                // A missing or non-boolean value makes a cast throw, which becomes "JSON inválido"
                // before any setting changes.
                try {
                    iniciaWindows = (bool)json.inicializaWebxWin;
                    descarta412 = (bool)json.descartaEvt412Paradox;
                    descarta354 = (bool)json.descartaEvt354Paradox;
                } catch (Exception) {
                    throw new InternalException("JSON inválido");
                }

                // Only the startup flag sets configChanged. For example, stored true with posted
                // false sets it, while changing only the discard flags never resets.
                configChanged |= !(Settings.GetInstance().InicializaWbxWin == iniciaWindows);

                Settings.GetInstance().InicializaWbxWin = iniciaWindows;
                Settings.GetInstance().DescartaEvt412Paradox = descarta412;
                Settings.GetInstance().DescartaEvt354Paradox = descarta354;

                if (!Settings.GetInstance().Commit()) {
                    throw new InternalException("Falha ao salvar a configuração");
                }

                // This runs only after a successful commit, and the null-conditional call skips it
                // when no handler is set.
                if (configChanged) {
                    WebInterface.Reset?.Invoke();
                }

                return Ok(new {
                    message = "Configurações alteradas com sucesso",
                    reset = configChanged
                });

            }
            catch (InternalException ex) {
                Utils.PrintError(ex.Message);
                // This undoes assignments left by a failed commit.
                Settings.GetInstance().RollBack();
                return InternalExceptionResponse.GetResponse(ex);
            }


        }

    }
}
