/*
 * Deletes stored events dated before a dd/MM/yyyy date sent in the body's data field, replying
 * with a count message, or logging, rolling back settings and returning an error response on
 * failure.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace WebInterface.Controllers
{
    [Route("api/settings/[controller]")]
    [ApiController]
    [Authorize("Bearer")]
    [Produces("application/json")]
    public class EventosController : Controller
    {
        [HttpPost("delete")]
        [Authorize(Roles = "Administrador")]
        public IActionResult DeleteEvents([FromBody] dynamic json)
        {
            try
            {
                if (!json.ContainsKey("data"))
                    throw new InternalException("Informe o valor da senha");
                try
                {
                    int count = Lorrevio.Database.EventController.DeleteEventsBefore(DateTime.ParseExact((string)json.data, "dd/MM/yyyy", null));
                    // A negative count is treated as a failed removal.
                    if (count < 0)
                        throw new InternalException("Falha ao remover os eventos");
                    string plural = count > 1 ? "s" : "";
                    // For example, 3 gives "3 eventos removidos", 1 gives "1 evento removido" and
                    // 0 gives "Nenhum evento removido".
                    string message = $"{(count > 0 ? count.ToString() : "Nenhum")} evento{plural} removido{plural}";
                    return Ok(new { success = message });
                }
                catch (Exception e) when (!(e is InternalException))
                {
                    // The when filter keeps the removal-failure message intact, while parse or
                    // database errors become this date message.
                    throw new InternalException("Data inválida");
                }
            }
            catch (InternalException x)
            {
                Lorrevio.CommonLib.Utils.PrintError(x.Message);
                CommonLib.Settings.Settings.GetInstance().RollBack();
                return InternalExceptionResponse.GetResponse(x);
            }

        }
    }
}
