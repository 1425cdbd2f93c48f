/*
 * Serves GET api/Evento to bearer-authenticated callers, returning as JSON whatever the database
 * event controller yields when called with 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace WebInterface.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize ("Bearer")]
    [Produces ("application/json")]
    public class EventoController : Controller
    {
        [HttpGet]
        public IActionResult Get()
        {
            var events = Lorrevio.Database.EventController.GetEvents(200);
            return Ok(events);
        }
    }
}
